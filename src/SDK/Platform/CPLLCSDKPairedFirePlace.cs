/*
 * Exposes a fireplace device as a platform entity through a single settings-driven helper,
 * deviceFirePlace. The constructor fills Settings and then builds the helper, registering
 * ApplyConfigurationItems as its configuration callback. Configuration steps flow back into that
 * method. Once eDict is empty after the base handling, the helper's attributes, actions, events
 * and initialization are completed and the definition-changed event is raised. Link, Update, the
 * UI hooks and disposal all delegate to the same helper.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Attributes;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;


namespace SOLNOTEC.SDK.Platform {

	public class CPLLCSDKPairedFirePlace : CPLLCSDKPlatformExtension {

		SOLNOTECFirePlaceDevice dev;
		CPLLCSDKDeviceFirePlace deviceFirePlace;


        /// <summary>
        /// Unlike the fan, this enables field, auto-seconds and icon prompts and disables the
        /// polling prompt.
        /// </summary>
        public CPLLCSDKPairedFirePlace(CPLLCSDKPlatform owner, SOLNOTECFirePlaceDevice device, bool testing = false) : base(owner,device.ID) {
            
            this.Device = device;
            this.dev = device;
            Base = this;
            Entity = this;

            disposeWrapper = disposeAction;


            _module = GetType().Name;
            isTesting = testing;

            Settings.isTesting = testing;
			UxCategory = DeviceUxCategory.Fireplace;
                
                

            Settings.ui = "Fireplace";
            Settings.coverType = "FirePlace";
			Settings.uiTitle = "FirePlace Type";
			
			Settings.isDevice = true;
			// The temperature scale is read from the owner once, at construction.
			Settings.tempScale = owner.tempScale;

			Settings.iconClose = "";
			Settings.textClose = "Toggle FirePlace";
			Settings.uiClose = "Toggle FirePlace";
			Settings.uiCloseFeedback = "Toggle FirePlace";
			Settings.hasClose = true;

			Settings.iconOpen = "";
			Settings.textOpen = "Auto Off";
			Settings.uiOpen = "Activate Auto Off";
			Settings.uiOpenFeedback = "Activate Auto Off";
			Settings.hasOpen = true;

			Settings.promptScreen = true;
			Settings.promptClick = true;
			Settings.promptFields = true;
			Settings.promptPin = true;
			Settings.promptAuto = true;
			Settings.promptAutoSeconds = true;
			Settings.promptFeedback = false;
			Settings.promptTileOnly = true;
			Settings.promptPolling = false;
			Settings.promptIcons = true;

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


            // Built after Settings is complete, with ApplyConfigurationItems as its configuration
            // callback.
            this.deviceFirePlace = new CPLLCSDKDeviceFirePlace(Base, dev);
            deviceFirePlace.establishAttributes(ApplyConfigurationItems);
            deviceFirePlace.establishProperties();

        }


        public override string ToString() {
            return "[CPLLCSDKPairedFirePlace] " + dev.Name;
        }



        /// <summary>
        /// Replaces only dev; the helper keeps the device it was constructed with.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke("[" + dev.Name + "] Updating device definition details");
            dev = (SOLNOTECFirePlaceDevice)device;
        }



        /// <summary>
        /// There is no catch here, so an exception from the helper's Link reaches the caller.
        /// </summary>
        public override void Link() {

			onConsole?.Invoke("[" + dev.Name + "] Linking Paired Platform Extensions, testDevice = " + isTesting); 
            
			_name = dev.Name;
            deviceFirePlace.onConsole = toConsole;
            deviceFirePlace.onException = onException;
            
            deviceFirePlace.Link();

       
        }


        /// <summary>
        /// The polling step returns null without reaching the base handler. Setup is finished only
        /// when eDict is empty after the base call. The order is retrieve attributes, actions,
        /// events, initialization, definition change, onEnd, then polling.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {

			onConsole?.Invoke("[" + dev.Name + "] Paired FirePlace Device Event ApplyConfigurationItem(" + action + ") for " + stepId);
			if (stepId == SOLNOTECLiterals.STEP_POLLING) return null; 
       
			base.ApplyConfigurationItems(action, stepId, values);  


            if (eDict.Count == 0) {
                deviceFirePlace.RetrieveAttributes();
                deviceFirePlace.establishActions();
                deviceFirePlace.establishEvents();
                deviceFirePlace.handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
                // Polling runs whenever the device has it, even though the polling prompt is
                // disabled.
                if (dev.hasPolling) dev.pollingUpdate();
            }


            return handleApplyConfigurationItemsReturn(); 

        }


        public override void Update() {
            deviceFirePlace.update();
        }


        public override void onInitialize() {
            deviceFirePlace.updateUIInitialize();
        }


        public override void onUpdate() {
            deviceFirePlace.updateUI();
        }


		void disposeAction() {
			deviceFirePlace?.Dispose();
		}

	}



}
