/*
 * Pairs one snow-melt device with a CPLLCSDKDeviceSnowMelt that it creates, configures and
 * disposes. Setup has three stages. The constructor sets Settings and has the SDK object establish
 * attributes (with ApplyConfigurationItems as callback) and properties. Link then wires console
 * and exception handlers into it and links it. Finally, ApplyConfigurationItems completes
 * attributes, actions, events and initialization when the inherited eDict ends up empty. The
 * periodic Update and the UI hooks onInitialize and onUpdate hand straight off to the SDK
 * snow-melt object.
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
    public class CPLLCSDKPairedSnowMelt:CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Used for the name in ToString, Link and logging. updateDevice replaces it.
        /// </summary>
        private SOLNOTECSnowMeltDevice snowMeltDevice;
        private SOLNOTECSnowMeltDevice getSnowMeltDevice()
        {
            return snowMeltDevice;
        }

        private void setSnowMeltDevice(SOLNOTECSnowMeltDevice b)
        {
            snowMeltDevice = b;
        }
        private CPLLCSDKDeviceSnowMelt sdkSnowMelt;
        private CPLLCSDKDeviceSnowMelt getSdkSnowMelt()
        {
            return sdkSnowMelt;
        }

        private void setSdkSnowMelt(CPLLCSDKDeviceSnowMelt b)
        {
            sdkSnowMelt = b;
        }
        public override string ToString()
        {
            // Fails with NullReferenceException if updateDevice has stored a null device.
            return ab.ka(843564759) + getSnowMeltDevice().Name;
        }
        public CPLLCSDKPairedSnowMelt(CPLLCSDKPlatform owner, SOLNOTECSnowMeltDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            setSnowMeltDevice(device);

            // Base is handed to the CPLLCSDKDeviceSnowMelt constructor below, so it has to be set
            // first.
            Base = this;
            Entity = this;
            // Hooks disposal of the SDK snow-melt object into the inherited disposeWrapper.
            disposeWrapper = disposeSdkSnowMelt;

            _module = ab.ka(843564563);
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Other;

            Settings.ui = ab.ka(843564598);
            Settings.coverType = ab.ka(843564583);
            Settings.uiTitle = ab.ka(843564583);
            Settings.isDevice = true;

            // Unlike the shower, which passes the same ab.ka argument for both icons, the
            // snow-melt uses different arguments for the open and closed icons.
            Settings.iconClose = ab.ka(843451709);
            Settings.iconOpen = ab.ka(843451653);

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

            // The SDK object must exist before attributes are established. Attributes are
            // established before properties, and ApplyConfigurationItems is passed as the
            // attribute callback.
            setSdkSnowMelt(new CPLLCSDKDeviceSnowMelt(Base, getSnowMeltDevice()));
            getSdkSnowMelt().establishAttributes(ApplyConfigurationItems);
            getSdkSnowMelt().establishProperties();

        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(ab.ka(843564789) + getSnowMeltDevice().Name + ab.ka(843576748));
            // An explicit cast: a device of another type throws InvalidCastException. The
            // preceding log line prints the name of the device being replaced.
            setSnowMeltDevice((SOLNOTECSnowMeltDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke(string.Format(ab.ka(843480155), ab.ka(843564563), getSnowMeltDevice().Name, isTesting));

            _name = getSnowMeltDevice().Name;

            // These handlers are set before the SDK object's Link, so they are present while it
            // links.
            getSdkSnowMelt().onConsole = toConsole;
            getSdkSnowMelt().onException = onException;

            getSdkSnowMelt().Link();
        }


        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format(ab.ka(843565659), ab.ka(843564563), getSnowMeltDevice().Name, action, stepId));

            // For this one fixed step id the method returns null without calling the base or
            // running setup.
            if (stepId == ab.ka(843492144))
                return null;

            base.ApplyConfigurationItems(action, stepId, values);

            // Nothing below runs while eDict still has entries after the base call. Setup
            // completes on the first call that leaves it empty.
            if (eDict.Count == 0)
            {
                getSdkSnowMelt().RetrieveAttributes();
                getSdkSnowMelt().establishActions();
                getSdkSnowMelt().establishEvents();
                getSdkSnowMelt().handleInitialization();

                // The definition-changed event is raised only after the SDK object has its
                // actions, events and initialization, and onEnd is called right after it.
                base.RaiseDefinitionChangedEvent();
                onEnd();
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            getSdkSnowMelt().update();
        }

        public override void onInitialize()
        {
            getSdkSnowMelt().updateUIInitialize();
        }

        public override void onUpdate()
        {
            getSdkSnowMelt().updateUI();
        }
        private void disposeSdkSnowMelt()
        {
            // The ?. guards the case where disposal happens before the SDK object was assigned.
            getSdkSnowMelt()?.Dispose();
        }
    }
}
