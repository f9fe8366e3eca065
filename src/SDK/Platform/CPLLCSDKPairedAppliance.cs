/*
 * Adapts an appliance device to the platform as a configurable extension. The constructor maps the
 * appliance type to category and title settings and sets fixed setting flags. It then creates the
 * CPLLCSDKDeviceAppliance that does the work and registers ApplyConfigurationItems with its
 * attribute setup. Link hooks console and exception callbacks into that SDK device and links it.
 * Each configuration step then runs through ApplyConfigurationItems; once eDict is empty, the SDK
 * device builds its actions and events and onApplied fires.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
    {
        private SOLNOTECApplianceDevice _applianceDevice;
        private CPLLCSDKDeviceAppliance _sdkDevice;
        /// <summary>
        /// Called with this object once a configuration pass leaves eDict empty and setup has
        /// finished.
        /// </summary>
        public Action<CPLLCSDKPairedAppliance> onApplied;

        private SOLNOTECApplianceDevice applianceDevice()
        {
            return _applianceDevice;
        }

        private void setApplianceDevice(SOLNOTECApplianceDevice value)
        {
            _applianceDevice = value;
        }

        private CPLLCSDKDeviceAppliance sdkDevice()
        {
            return _sdkDevice;
        }

        private void setSdkDevice(CPLLCSDKDeviceAppliance value)
        {
            _sdkDevice = value;
        }

        public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, SOLNOTECApplianceDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            setApplianceDevice(device);
            Base = this;
            Entity = this;
            // Disposing the extension disposes the SDK device, and does nothing if it was never
            // created.
            disposeWrapper = () => sdkDevice()?.Dispose();
            _module = GetType().Name;
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Other;
            typeModel(device.applianceType, out string category, out string subcategory);
            Settings.coverType = category;
            Settings.uiTitle = subcategory;
            Settings.isDevice = true;
            Settings.promptScreen = true;
            Settings.promptPin = true;
            Settings.defRoom = true;
            Settings.hasActions = true;
            Settings.hasEvents = true;
            // The SDK device is created only after Settings are filled in, and its attribute setup
            // is given ApplyConfigurationItems as its callback.
            setSdkDevice(new CPLLCSDKDeviceAppliance(Base, device));
            sdkDevice().establishAttributes(ApplyConfigurationItems);
            sdkDevice().establishProperties();
        }

        public override string ToString()
        {
            return "appliance: " + applianceDevice().Name;
        }

        /// <summary>
        /// Lowercases and removes spaces before matching, and treats null as empty. Rapper Washer
        /// gives rapperwasher, so laundry and washer; Range gives kitchen and range; anything
        /// unmatched gives appliance for both.
        /// </summary>
        private static void typeModel(string type, out string category, out string subcategory)
        {
            switch ((type ?? string.Empty).ToLowerInvariant().Replace(" ", string.Empty))
            {
                case "dryer":
                {
                    category = "laundry";
                    subcategory = "dryer";
                    return;
                }

                case "washer":
                case "rapperwasher":
                {
                    category = "laundry";
                    subcategory = "washer";
                    return;
                }

                case "laundry":
                {
                    category = "laundry";
                    subcategory = "laundry";
                    return;
                }

                case "range":
                {
                    category = "kitchen";
                    subcategory = "range";
                    return;
                }
            }

            category = "appliance";
            subcategory = "appliance";
        }

        /// <summary>
        /// Throws InvalidCastException for a device that is not a SOLNOTECApplianceDevice. Only the
        /// local reference changes; the SDK device keeps the device it was constructed with.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("--- " + applianceDevice().Name + " done");
            setApplianceDevice((SOLNOTECApplianceDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke(string.Format("{0} {1} testing {2}", "--- appliance", applianceDevice().Name, isTesting));
            _name = applianceDevice().Name;
            // The callbacks are set before the SDK device's Link runs, so messages raised during
            // linking are routed.
            sdkDevice().onConsole = toConsole;
            sdkDevice().onException = onException;
            sdkDevice().Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("{0} {1} action {2} step {3}", "--- appliance", applianceDevice().Name, action, stepId));
            // The Finish step is acknowledged with null and skips both base processing and setup.
            if (stepId == "Finish")
            {
                return null;
            }

            base.ApplyConfigurationItems(action, stepId, values);
            // Setup runs only when the base pass leaves eDict empty. The definition changed event
            // is raised once actions and events exist, followed by onEnd and onApplied.
            if (eDict.Count == 0)
            {
                sdkDevice().RetrieveAttributes();
                sdkDevice().establishActions();
                sdkDevice().establishEvents();
                sdkDevice().handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
                onApplied?.Invoke(this);
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            sdkDevice().update();
        }

        public override void onInitialize()
        {
            sdkDevice().updateUIInitialize();
        }

        public override void onUpdate()
        {
            sdkDevice().updateUI();
        }

        /// <summary>
        /// Logs the alert name and returns whatever the SDK device reports for it.
        /// </summary>
        public bool alert(string name)
        {
            onConsole?.Invoke("--- " + applianceDevice().Name + " alert " + name);
            return sdkDevice().alert(name);
        }
    }
}
