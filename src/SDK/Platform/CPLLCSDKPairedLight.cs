/*
 * Exposes a light device as a platform entity through deviceLight and exposes the device itself
 * through Light. Each time a configuration apply leaves eDict empty, the optional onApplied
 * callback receives this object. License changes write the licensing property directly instead of
 * calling the base handlers. Update refreshes only while licensed. It first syncs lights backed by
 * a relay and reports any failure through onException.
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

	public class CPLLCSDKPairedLight : CPLLCSDKPlatformExtension {

		SOLNOTECLightDevice dev;
		CPLLCSDKDeviceLight deviceLight;

		/// <summary>
		/// Returns the current dev, which updateDevice can replace.
		/// </summary>
		public SOLNOTECLightDevice Light => dev;


		/// <summary>
		/// Called with this object every time a configuration apply ends with an empty eDict, so it
		/// can fire more than once.
		/// </summary>
		public System.Action<CPLLCSDKPairedLight> onApplied;

		/// <summary>
		/// Only isDevice is set in Settings, and unlike the other paired classes
		/// establishProperties is not called.
		/// </summary>
		public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice device, bool testing = false, System.Action<CPLLCSDKPairedLight> applied = null) : base(owner, device.ID) {
			Device = device;
			dev = device;
			Base = this;
			Entity = this;
			onApplied = applied;
			disposeWrapper = () => deviceLight?.Dispose();
			_module = GetType().Name;
			isTesting = testing;
			Settings.isTesting = testing;
			UxCategory = DeviceUxCategory.Light;
			Settings.isDevice = true;
			deviceLight = new CPLLCSDKDeviceLight(Base, dev);
			deviceLight.establishAttributes(ApplyConfigurationItems);
		}


        public override string ToString() {
            return "[CPLLCSDKPairedLight] " + dev.Name;
        }



        /// <summary>
        /// Replaces only dev; deviceLight keeps the device it was built with.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke("[" + dev.Name + "] Updating device definition details");
            dev = (SOLNOTECLightDevice)device;
        }



        /// <summary>
        /// Callbacks are set inside the try, so a failure while wiring or linking goes to
        /// onException and is not rethrown.
        /// </summary>
        public override void Link() {

			onConsole?.Invoke("[" + dev.Name + "] Linking Paired Platform Extensions, Is Dimmable = " + dev.isDimmable + ", Is Color = " + dev.isColor + ", isCCT  = " + dev.isCCT); 

			try {
            deviceLight.onConsole = toConsole;
            deviceLight.onException = onException;
            
            deviceLight.Link();

			} catch (Exception ex) {
				onException("Link Exception: ", ex);
			} 
       
        }


		/// <summary>
		/// Sets the licensing property to false; the base handler is not called.
		/// </summary>
		public override void onLicenseExpired() {
			onConsole?.Invoke("[" + dev.Name + "] License Expired");
			((SOLNOTECProperty<bool>)Properties[SOLNOTECLiterals.PROPERTY_IS_LICENSED]).Value = false;
		}


		/// <summary>
		/// Sets the licensing property to true; the base handler is not called.
		/// </summary>
		public override void onIsLicensed() {
			onConsole?.Invoke("[" + dev.Name + "] License Enabled");
			((SOLNOTECProperty<bool>)Properties[SOLNOTECLiterals.PROPERTY_IS_LICENSED]).Value = true;

		}




		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {

			onConsole?.Invoke("[" + dev.Name + "] Paired Light Device Event ApplyConfigurationItem(" + action + ") for " + stepId);
            if (stepId == SOLNOTECLiterals.STEP_POLLING) return null;

			base.ApplyConfigurationItems(action, stepId, values);  

	    	// Initialization and a polling refresh happen here only for polling lights; a
	    	// non-polling light skips both in this method.
	    	if (eDict.Count == 0 && dev.hasPolling) {
                deviceLight.handleInitialization();
				dev.pollingUpdate();
			}


			if (eDict.Count == 0) {
				onApplied?.Invoke(this);
			}


            return handleApplyConfigurationItemsReturn(); 

        }



       /// <summary>
       /// Does nothing while unlicensed. Relay-backed lights are synced before the helper
       /// refreshes.
       /// </summary>
       public override void Update() {
			onConsole?.Invoke("[" + dev.Name + "] Light UI Update, isLicensed = " + isLicensed + ", isOn = " + dev.isOn + ", isAvailable = " + dev.isAvailable);
			if (isLicensed) {
                try {
					if (dev is SOLNOTECRelayAsLight)  ((SOLNOTECRelayAsLight)dev)?.sync();
					deviceLight.Update();
				} catch (Exception ex) {
					onException("Update Exception: ", ex);
				} 
			}
        }




    }



}
