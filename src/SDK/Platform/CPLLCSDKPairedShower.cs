/*
 * Wraps one shower device as a platform extension, and a CPLLCSDKDeviceShower that it creates and
 * disposes does the SDK-side work. The constructor fills the inherited Settings and builds the SDK
 * shower. It then has the SDK shower establish its attributes, with ApplyConfigurationItems as the
 * callback, and then its properties. Link hands the console and exception handlers to the SDK
 * shower before linking it. ApplyConfigurationItems finishes setup (attributes, actions, events,
 * initialization) only once the inherited eDict is empty. Update, onInitialize and onUpdate
 * forward straight to the SDK shower.
 */
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.Metatags;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Tailwind;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.MetadataProviders;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedShower:CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Supplies the name used by ToString, Link and the log lines. updateDevice can replace it
        /// after construction.
        /// </summary>
        private SOLNOTECShowerDevice showerDevice;
        private SOLNOTECShowerDevice getShowerDevice()
        {
            return showerDevice;
        }

        private void setShowerDevice(SOLNOTECShowerDevice b)
        {
            showerDevice = b;
        }
        private CPLLCSDKDeviceShower sdkShower;
        private CPLLCSDKDeviceShower getSdkShower()
        {
            return sdkShower;
        }

        private void setSdkShower(CPLLCSDKDeviceShower b)
        {
            sdkShower = b;
        }
        public override string ToString()
        {
            // Throws NullReferenceException if the stored device has been set to null. The
            // constructor cannot leave it null, because base(owner, device.ID) already
            // dereferences device.
            return ab.ka(843564635) + getShowerDevice().Name;
        }
        public CPLLCSDKPairedShower(CPLLCSDKPlatform owner, SOLNOTECShowerDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            setShowerDevice(device);

            // Base must be assigned here, because it is passed to the CPLLCSDKDeviceShower
            // constructor further down.
            Base = this;
            Entity = this;
            // Disposal of the SDK shower goes through the inherited disposeWrapper rather than an
            // override.
            disposeWrapper = disposeSdkShower;

            _module = ab.ka(843563407);
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Other;
            // Of the four paired types in this document, only the shower takes the owner's
            // tempScale into its Settings.
            Settings.tempScale = owner.tempScale;

            Settings.ui = ab.ka(843563424);
            Settings.coverType = ab.ka(843563424);
            Settings.uiTitle = ab.ka(843563424);
            Settings.isDevice = true;

            Settings.iconClose = ab.ka(843564631);
            Settings.iconOpen = ab.ka(843564631);

            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = false;
            Settings.promptPin = true;
            Settings.promptAuto = false;
            Settings.promptAutoSeconds = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = false;

            Settings.defHome = false;
            Settings.defRoom = true;

            Settings.useOnlyFeedback = false;
            Settings.forceFeedback = false;

            Settings.hasActions = true;
            Settings.hasEvents = true;

            // The order is fixed. The SDK shower is built from Base and the stored device, its
            // attributes are established with this class's ApplyConfigurationItems as the
            // callback, and only then are its properties established.
            setSdkShower(new CPLLCSDKDeviceShower(Base, getShowerDevice()));
            getSdkShower().establishAttributes(ApplyConfigurationItems);
            getSdkShower().establishProperties();

        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(ab.ka(843564671) + getShowerDevice().Name + ab.ka(843576748));
            // The cast throws InvalidCastException for any device that is not a
            // SOLNOTECShowerDevice. The log line above still prints the previous device's name.
            setShowerDevice((SOLNOTECShowerDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke(string.Format(ab.ka(843480155), ab.ka(843563407), getShowerDevice().Name, isTesting));

            _name = getShowerDevice().Name;

            // Both handlers are assigned before the SDK shower's Link runs, so they are already in
            // place during linking.
            getSdkShower().onConsole = toConsole;
            getSdkShower().onException = onException;

            getSdkShower().Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format(ab.ka(843565659), ab.ka(843563407), getShowerDevice().Name, action, stepId));

            // A call with this fixed step id returns null at once. It skips the base handling and
            // the setup below.
            if (stepId == ab.ka(843492144))
                return null;

            base.ApplyConfigurationItems(action, stepId, values);

            // Setup runs only when eDict has no entries after the base call. Otherwise only the
            // return value is produced, and a later call that leaves eDict empty is what completes
            // it.
            if (eDict.Count == 0)
            {
                getSdkShower().RetrieveAttributes();
                getSdkShower().establishActions();
                getSdkShower().establishEvents();
                getSdkShower().handleInitialization();

                // The definition-changed event comes after actions, events and initialization are
                // in place, and onEnd follows it.
                base.RaiseDefinitionChangedEvent();
                onEnd();
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            getSdkShower().update();
        }

        public override void onInitialize()
        {
            getSdkShower().updateUIInitialize();
        }

        public override void onUpdate()
        {
            getSdkShower().updateUI();
        }
        private void disposeSdkShower()
        {
            // The null-conditional call lets disposal run even if the SDK shower was never
            // assigned.
            getSdkShower()?.Dispose();
        }
    }
}
