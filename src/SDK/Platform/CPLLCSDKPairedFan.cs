/*
 * Exposes a fan device as a platform entity through one of two helper objects. The choice is made
 * at construction: a native fan model (nativeDeviceFan) or a settings-driven fan helper
 * (deviceFan). Only one of them is ever created. Every later call checks whether nativeDeviceFan
 * is non-null and routes to the matching helper; this covers Link, license changes, configuration
 * apply, UI updates and disposal. The chosen helper gets ApplyConfigurationItems as its callback,
 * so configuration steps come back here. When eDict is empty after the base handling, setup is
 * finished and the definition-changed event is raised.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Attributes;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;


namespace SOLNOTEC.SDK.Platform {

	public class CPLLCSDKPairedFan : CPLLCSDKPlatformExtension {

		/// <summary>
		/// Current device definition; updateDevice replaces it, so log lines and polling use the
		/// latest one.
		/// </summary>
		SOLNOTECFanDevice dev;
		/// <summary>
		/// Set only on the non-native path; the non-native branches below dereference it without a
		/// null check.
		/// </summary>
		CPLLCSDKDeviceFan deviceFan;
		/// <summary>
		/// Set only on the native path; its null state is the switch that every method uses to pick
		/// a path.
		/// </summary>
		CPLLCSDKDeviceFanModel nativeDeviceFan;

        

        /// <summary>
        /// Takes the native-or-settings choice from owner.useNativeFans; callers that need a
        /// different mode use the four-argument overload.
        /// </summary>
        public CPLLCSDKPairedFan(CPLLCSDKPlatform owner, SOLNOTECFanDevice device, bool testing = false) : this(owner,device,testing,owner.useNativeFans) {}
       
        /// <summary>
        /// Base and Entity both point at this object. disposeWrapper is routed to disposeAction so
        /// disposal reaches whichever helper exists.
        /// </summary>
        public CPLLCSDKPairedFan(CPLLCSDKPlatform owner, SOLNOTECFanDevice device, bool testing, bool native) : base(owner,device.ID) {
                
                this.Device = device;
                this.dev = device;
                Base = this;
                Entity = this;

                disposeWrapper = disposeAction;

                _module = GetType().Name;
                isTesting = testing;

                Settings.isTesting = testing;
				UxCategory = DeviceUxCategory.Fan;                
                

                // The native path skips all the prompt and label settings below and sets up its
                // own reduced settings instead.
                if (native) {
		
					nativeDeviceConfiguration();

				} else {

                // The Close slot carries "Toggle Fan" and the Open slot carries "Auto Off".
                // promptPolling follows dev.hasPolling, so a device without polling shows no
                // polling prompt.
                Settings.ui = "Fan";
                Settings.coverType = "Fan";
				Settings.uiTitle = "Fan Type";
			
				Settings.isDevice = true;


				Settings.iconClose = "";
				Settings.textClose = "Toggle Fan";
				Settings.uiClose = "Toggle Fan";
				Settings.uiCloseFeedback = "Toggle Fan";
				Settings.hasClose = true;

				Settings.iconOpen = "";
				Settings.textOpen = "Auto Off";
				Settings.uiOpen = "Activate Auto Off";
				Settings.uiOpenFeedback = "Activate Auto Off";
				Settings.hasOpen = true;

				Settings.promptScreen = true;
				Settings.promptClick = true;
				Settings.promptFields = false;
				Settings.promptPin = true;
				Settings.promptAuto = true;
				Settings.promptFeedback = false;
				Settings.promptTileOnly = true;
				Settings.promptPolling = dev.hasPolling;
				Settings.promptIcons = false;

				Settings.defClick = true;
				Settings.defFeedback = false;
				Settings.defHome = false;
				Settings.defRoom = true;
				Settings.defTileOnly = false;


				Settings.defAuto = "Auto Off";

				Settings.useOnlyFeedback = false;
				Settings.forceFeedback = false;

				Settings.hasActions = true;
				Settings.hasEvents = true;
				Settings.useSaveState = false;
				Settings.hasAuto = true;


            	// The helper is built only after Settings is filled. Its configuration callback is
            	// ApplyConfigurationItems, and its properties are set up right after the
            	// attributes.
            	deviceFan = new CPLLCSDKDeviceFan(Base, dev);
            	deviceFan.establishAttributes(ApplyConfigurationItems);
            	deviceFan.establishProperties();

			}

        }


        public override string ToString() {
            return "[CPLLCSDKPairedFan] " + dev.Name;
        }


        /// <summary>
        /// Turns off actions, events, UI, click, tile and pin options and every default, then
        /// removes the property UI. Only after that is the native model created. Unlike the
        /// non-native path, no establishProperties call is made.
        /// </summary>
        void nativeDeviceConfiguration() {

			onConsole?.Invoke("[" + dev.Name + "] Paired Fan Device Event ApplyConfigurationItem[Native]");

            Settings.isSerial = false;
            Settings.isDevice = true;
            Settings.coverType = "Fan";

			Settings.hasActions = false;
			Settings.hasEvents = false;
			Settings.hasUi = false;
			Settings.hasClick = false;
			Settings.hasTileOnly = false;
			Settings.hasPin = false;
			Settings.defHome = false;
			Settings.defRoom = false;
			Settings.defClick = false;
			Settings.defFeedback = false;
			Settings.defTileOnly = false;
          
			Settings.promptPolling = dev.hasPolling;
			removePropertiesUI();

			nativeDeviceFan = new CPLLCSDKDeviceFanModel(this,dev);
			nativeDeviceFan.establishAttributes(ApplyConfigurationItems);

        }


        /// <summary>
        /// Only this class's dev reference is replaced; neither helper is handed the new device
        /// here.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke("[" + dev.Name + "] Updating device definition details");
            dev = (SOLNOTECFanDevice)device;
        }


        /// <summary>
        /// Sets _name, then gives whichever helper exists this object's console and exception
        /// callbacks before linking it. A failure is reported through onException and is not
        /// rethrown.
        /// </summary>
        public override void Link() {

			onConsole?.Invoke("[" + dev.Name + "] Linking Paired Platform Extensions, testDevice = " + isTesting + ", nativeDeviceRelay = " + (nativeDeviceFan != null) + ")"); 
            _name = dev.Name;

			try {

			if (nativeDeviceFan != null) {
				nativeDeviceFan.onConsole = toConsole;
            	nativeDeviceFan.onException = onException;            
            	nativeDeviceFan.Link();
			} else {
                deviceFan.onConsole = toConsole;
            	deviceFan.onException = onException;            
            	deviceFan.Link();
			}

			} catch (Exception ex) {
				onException("Link Exception: ", ex);
			} 
       
        }



        /// <summary>
        /// The native model handles the license change itself and the base handler is skipped. The
        /// non-native path falls through to base.
        /// </summary>
        public override void onLicenseExpired() {
            onConsole?.Invoke("[" + dev.Name + "] License Expired");
			if (nativeDeviceFan != null) {
                nativeDeviceFan.licenseStateChanged(false);
                return;
            }
            base.onLicenseExpired();
        }



        /// <summary>
        /// Mirror of onLicenseExpired: the native model is told true and base is skipped; otherwise
        /// base handles it.
        /// </summary>
        public override void onIsLicensed() {
            onConsole?.Invoke("[" + dev.Name + "] License Enabled");
			if (nativeDeviceFan != null) {
                nativeDeviceFan.licenseStateChanged(true);
                return;
            } 
            base.onIsLicensed();
        }



        /// <summary>
        /// The polling step returns null before the base handler runs. On the native path an empty
        /// eDict leads to initialize, definition change, Update and polling; onEnd is not called.
        /// On the other path the helper first retrieves attributes and builds actions and events.
        /// Then come initialization, definition change, onEnd and polling. Both paths end with
        /// handleApplyConfigurationItemsReturn.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {

			onConsole?.Invoke("[" + dev.Name + "] Paired Fan Device Event ApplyConfigurationItem(" + action + ") for " + stepId);
			if (stepId == SOLNOTECLiterals.STEP_POLLING) return null;         

			base.ApplyConfigurationItems(action, stepId, values);  


            if (eDict.Count == 0 && nativeDeviceFan != null) {
				nativeDeviceFan.handleInitialization();
				RaiseDefinitionChangedEvent();
                nativeDeviceFan.Update();
				if (dev.hasPolling) dev.pollingUpdate();
				return handleApplyConfigurationItemsReturn();
            } 
            
			if (eDict.Count == 0) {
                deviceFan.RetrieveAttributes();
                deviceFan.establishActions();
                deviceFan.establishEvents();
                deviceFan.handleInitialization();
                RaiseDefinitionChangedEvent();

                onEnd();
				if (dev.hasPolling) dev.pollingUpdate();
            }


            return handleApplyConfigurationItemsReturn(); 

        }


        /// <summary>
        /// Dereferences nativeDeviceFan directly, so callers must first check that it exists.
        /// </summary>
        void uiUpdate() {
            nativeDeviceFan.Update();
            resendProperties();
        }


        /// <summary>
        /// On the native path the refresh happens only while isLicensed is true. The non-native
        /// helper updates whatever the license state.
        /// </summary>
        public override void Update() {
            if (nativeDeviceFan != null) {
                onConsole?.Invoke("[" + dev.Name + "] UI Update, isLicensed = " + isLicensed + ", isOn = " + dev.isOn + ", isAvailable = " + dev.isAvailable);
				if (isLicensed) {
                	uiUpdate();
				}
                return;
            }

            deviceFan.update();
        }



        /// <summary>
        /// Unlike Update, the native path refreshes here without checking the license.
        /// </summary>
        public override void onInitialize() {
            onConsole?.Invoke("[" + dev.Name + "] UI Initialize");
			if (nativeDeviceFan != null) {
                uiUpdate();
                return;
            }

            deviceFan.updateUIInitialize();
        }


        public override void onUpdate() {
            onConsole?.Invoke("[" + dev.Name + "] UI Update");
            if (nativeDeviceFan != null) {
                uiUpdate();
                return;
            }

            deviceFan.updateUI();
        }



		/// <summary>
		/// Null-conditional calls, because only one of the two helpers exists.
		/// </summary>
		void disposeAction() {
			deviceFan?.Dispose();
			nativeDeviceFan?.Dispose();
		}

	}



}
