/*
 * Collects several HVAC devices into one overview entity backed by devHvac, which is built with
 * the given maximum. addDevice, update and setName forward straight to the helper. isSetupDone
 * becomes true when a configuration apply finishes with an empty eDict. After that, each device
 * the helper accepts raises the definition-changed event again; devices added earlier are covered
 * by the event raised at the end of setup.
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
	public class CPLLCSDKPairedHVACOverview : CPLLCSDKPlatformExtension {

		SOLNOTECBaseDevice dev;
		CPLLCSDKDeviceHVACOverview devHvac;
		/// <summary>
		/// False until the first completed configuration apply; nothing shown resets it.
		/// </summary>
		bool isSetupDone;

		/// <summary>
		/// maximum is passed unchanged to the helper.
		/// </summary>
		public CPLLCSDKPairedHVACOverview(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, int maximum, bool testing = false) : base(owner, device.ID) {
			Device = device;
			dev = device;
			Base = this;
			Entity = this;
			// Only devHvac needs disposing, so a lambda replaces a separate dispose method.
			disposeWrapper = () => devHvac?.Dispose();
			_module = GetType().Name;
			isTesting = testing;
			Settings.isTesting = testing;
			UxCategory = DeviceUxCategory.Hvac;
			Settings.coverType = device.Name;
			Settings.isDevice = true;
			Settings.tempScale = owner.tempScale;
			Settings.promptScreen = true;
			Settings.defRoom = true;
			devHvac = new CPLLCSDKDeviceHVACOverview(Base, dev, maximum);
			devHvac.establishAttributes(ApplyConfigurationItems);
			devHvac.establishProperties();
		}



		public override string ToString() {
            return "[CPLLCSDKPairedHVACOverview] " + dev.Name;
        }



        /// <summary>
        /// Only logs; unlike the other paired classes, dev is not replaced.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke("[" + dev.Name + "] Updating device definition details");
        }



        public override void Link() {

			onConsole?.Invoke("[" + dev.Name + "] Linking Paired Platform Extensions, testDevice = " + isTesting); 
            _name = dev.Name;
            devHvac.onConsole = toConsole;
            devHvac.onException = onException;
            
            devHvac.Link();
     
        }



		/// <summary>
		/// The event fires only when the helper accepts the device and setup has already completed.
		/// A device added before setup ends is picked up by the event at the end of setup.
		/// </summary>
		public void addDevice(CPLLCHVACDevice device) {
			onConsole?.Invoke("[" + dev.Name + "] addDevice to Overview: " + device?.ID + ", Update = " + isSetupDone);
			if (devHvac.addDevice(device)) {
				if (isSetupDone) RaiseDefinitionChangedEvent();
			}
		}

		public void update(SOLNOTECBaseDevice device) {
			onConsole?.Invoke("[" + dev.Name + "] Update setting Overview: " + device?.ID);
			devHvac.update(device);
		}

		public void setName(SOLNOTECBaseDevice device, string name) {
			onConsole?.Invoke("[" + dev.Name + "] setName to Overview: " + device?.ID + ", new name = " + name);
			devHvac.setName(device,name);
		}



        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {

			onConsole?.Invoke("[" + dev.Name + "] Paired HVACOverview Device Event ApplyConfigurationItem(" + action + ") for " + stepId);
			if (stepId == SOLNOTECLiterals.STEP_POLLING) return null; 

			base.ApplyConfigurationItems(action, stepId, values);
          

            if (eDict.Count == 0) {
                devHvac.RetrieveAttributes();
                devHvac.establishActions();
                devHvac.establishEvents();
                devHvac.handleInitialization();
				// Set before the event is raised, so any later addDevice call triggers its own
				// refresh.
				isSetupDone = true;
				RaiseDefinitionChangedEvent();
                onEnd();
            }


            return handleApplyConfigurationItemsReturn(); 

        }




        public override void onInitialize() {
            devHvac.updateUIInitialize();
        }


        public override void onUpdate() {
            devHvac.updateUI();
        }


	}



}
