/*
 * Exposes one HVAC device as a platform entity through the helper deviceHVAC. The constructor
 * fills Settings, builds the helper and registers ApplyConfigurationItems with it. When a
 * configuration apply leaves eDict empty, the helper is finished off and the definition-changed
 * event is raised. If the owner is using an HVAC overview, the configured list name is also handed
 * back to the platform. Link and both UI hooks delegate to the helper; no Update override is shown
 * here.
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

	public class CPLLCSDKPairedHVAC : CPLLCSDKPlatformExtension {

		CPLLCHVACDevice dev;
		CPLLCSDKDeviceHVAC deviceHVAC;


        public CPLLCSDKPairedHVAC(CPLLCSDKPlatform owner, CPLLCHVACDevice device, bool testing = false) : base(owner,device.ID) {
            
            this.Device = device;
            this.dev = device;
            Base = this;
            Entity = this;

            disposeWrapper = disposeAction;


            _module = GetType().Name;
            isTesting = testing;

            Settings.isTesting = testing;
			UxCategory = DeviceUxCategory.Hvac;

            // The cover type is the device's own name rather than a fixed label.
            Settings.coverType = device.Name;
			Settings.hasAuto = false;
			Settings.isDevice = true;
			Settings.useSaveState = false;
		
			Settings.tempScale = owner.tempScale;
			Settings.promptScreen = true;
			Settings.promptClick = false;
			Settings.promptFields = false;
			Settings.promptPin = true;
			Settings.promptAuto = false;
			Settings.promptFeedback = false;
			Settings.promptTileOnly = false;
			Settings.promptPolling = false;
			Settings.promptIcons = false;
			// True only when the owner reports an HVAC overview in use; this also decides whether
			// setHVACName runs when configuration finishes.
			Settings.promptListName = owner.isUsingHVACOverview();
		

			Settings.defClick = false;
			Settings.defFeedback = false;
			Settings.defHome = false;
			Settings.defRoom = true;
			Settings.defTileOnly = false;
                
                


            this.deviceHVAC = new CPLLCSDKDeviceHVAC(Base, dev);
            deviceHVAC.establishAttributes(ApplyConfigurationItems);
            deviceHVAC.establishProperties();

        }


        public override string ToString() {
            return "[CPLLCSDKPairedHVAC] " + dev.Name;
        }



        /// <summary>
        /// Replaces only dev; deviceHVAC keeps the device it was built with.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke("[" + dev.Name + "] Updating device definition details");
            dev = (CPLLCHVACDevice)device;
        }



        public override void Link() {

			onConsole?.Invoke("[" + dev.Name + "] Linking Paired Platform Extensions, testDevice = " + isTesting); 
            _name = dev.Name;
            deviceHVAC.onConsole = toConsole;
            deviceHVAC.onException = onException;
            
            deviceHVAC.Link();

       
        }


        /// <summary>
        /// The polling step returns null before base handling. The list name is pushed to the
        /// platform after the attributes are retrieved and before actions and events are built.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {

			onConsole?.Invoke("[" + dev.Name + "] Paired HVAC Device Event ApplyConfigurationItem(" + action + ") for " + stepId);
			if (stepId == SOLNOTECLiterals.STEP_POLLING) return null;
                
			base.ApplyConfigurationItems(action, stepId, values);
          

            if (eDict.Count == 0) {
                deviceHVAC.RetrieveAttributes();
				if (Settings.promptListName) getPlatform().setHVACName(dev, Settings.listName);
				deviceHVAC.establishActions();
                deviceHVAC.establishEvents();
                deviceHVAC.handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
				if (dev.hasPolling) dev.pollingUpdate();
            }


            return handleApplyConfigurationItemsReturn(); 

        }


        public override void onInitialize() {
            deviceHVAC.updateUIInitialize();
        }


        public override void onUpdate() {
            deviceHVAC.updateUI();
        }


		void disposeAction() {
			deviceHVAC?.Dispose();
		}

	}



}
