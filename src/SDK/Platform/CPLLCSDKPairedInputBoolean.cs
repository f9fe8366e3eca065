/*
 * Presents a relay device as a sensor-category entity through the relay helper deviceRelay. The
 * constructor sets occupancy icons on the close and open slots, enables auto-off prompts and
 * defaults tiles to tile-only. It then builds the helper with ApplyConfigurationItems as its
 * callback. When configuration ends with an empty eDict, the helper is set up and pushes its
 * current state before the definition-changed event is raised. Link, Update, the UI hooks and
 * disposal delegate to the helper.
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

	public class CPLLCSDKPairedInputBoolean : CPLLCSDKPlatformExtension {

		SOLNOTECRelayDevice dev;
		CPLLCSDKDeviceRelay deviceRelay;


        public CPLLCSDKPairedInputBoolean(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : base(owner,device.ID) {
            
            this.Device = device;
            this.dev = device;
            Base = this;
            Entity = this;

            disposeWrapper = disposeAction;


            _module = GetType().Name;
            isTesting = testing;

            Settings.isTesting = testing;
			UxCategory = DeviceUxCategory.Sensor;
                

            Settings.ui = "Fireplace";
			Settings.hasAuto = false;
            Settings.coverType = "OccupancyDigital";
			Settings.uiTitle = "OccupancySensor";
			
			Settings.isDevice = true;


			Settings.iconClose = "OccupancyYes";
			Settings.textClose = "Toggle Sensor";
			Settings.uiClose = "Toggle Sensor";
			Settings.uiCloseFeedback = "Toggle Sensor";
			Settings.hasClose = true;

			Settings.iconOpen = "OccupancyNone";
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
			// Unlike the fan and fireplace, the tile-only default is on for this sensor.
			Settings.defTileOnly = true;


			Settings.defAuto = "Auto Off";


            // Built after Settings is complete; its configuration callback is
            // ApplyConfigurationItems.
            this.deviceRelay = new CPLLCSDKDeviceRelay(Base, dev);
            deviceRelay.establishAttributes(ApplyConfigurationItems);
            deviceRelay.establishProperties();

        }


        public override string ToString() {
            return "[CPLLCSDKPairedInputBoolean] " + dev.Name;
        }



        /// <summary>
        /// Replaces only dev; deviceRelay keeps the device given at construction.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke("[" + dev.Name + "] Updating device definition details");
            dev = (SOLNOTECRelayDevice)device;
        }



        /// <summary>
        /// No catch here; a failure in deviceRelay.Link reaches the caller.
        /// </summary>
        public override void Link() {

			onConsole?.Invoke("[" + dev.Name + "] Linking Paired Platform Extensions, testDevice = " + isTesting); 
            
			_name = dev.Name;
            deviceRelay.onConsole = toConsole;
            deviceRelay.onException = onException;
            
            deviceRelay.Link();

       
        }


        /// <summary>
        /// The polling step returns null without base handling. The helper is finished only after
        /// the base call leaves eDict empty.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {

			onConsole?.Invoke("[" + dev.Name + "] Paired Relay Device Event ApplyConfigurationItem(" + action + ") for " + stepId);
            if (stepId == SOLNOTECLiterals.STEP_POLLING) return null;

			base.ApplyConfigurationItems(action, stepId, values);
          

            if (eDict.Count == 0) {
                deviceRelay.RetrieveAttributes();
                deviceRelay.establishActions();
                deviceRelay.establishEvents();
                deviceRelay.handleInitialization();
				// Pushes the current relay state after initialization, so the definition-changed
				// event that follows already carries it.
				deviceRelay.update();

                RaiseDefinitionChangedEvent();

                onEnd();
				if (dev.hasPolling) dev.pollingUpdate();
            }


            return handleApplyConfigurationItemsReturn(); 

        }


        public override void Update() {
            deviceRelay.update();
        }


        public override void onInitialize() {
            deviceRelay.updateUIInitialize();
        }


        public override void onUpdate() {
            deviceRelay.updateUI();
        }


		void disposeAction() {
			deviceRelay?.Dispose();
		}

	}



}
