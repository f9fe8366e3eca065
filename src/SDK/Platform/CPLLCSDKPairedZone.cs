/*
 * Presents one relay device as a sensor-category zone that raises events but offers no actions. A
 * CPLLCSDKDeviceRelay, created and disposed here, carries the SDK side. The constructor fills
 * Settings, builds the SDK relay and has it establish attributes (with ApplyConfigurationItems as
 * callback) and properties. Link gives it the console and exception handlers before linking it.
 * ApplyConfigurationItems completes setup once the inherited eDict is empty. It pushes one update
 * and triggers a poll for devices that have polling. The update and UI hooks then forward to the
 * SDK relay.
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
    public class CPLLCSDKPairedZone : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Source of the name in ToString, Link and logs. updateDevice may replace it.
        /// </summary>
        private SOLNOTECRelayDevice relayDevice;
        private SOLNOTECRelayDevice getRelayDevice()
        {
            return relayDevice;
        }

        private void setRelayDevice(SOLNOTECRelayDevice b)
        {
            relayDevice = b;
        }
        private CPLLCSDKDeviceRelay sdkRelay;
        private CPLLCSDKDeviceRelay getSdkRelay()
        {
            return sdkRelay;
        }

        private void setSdkRelay(CPLLCSDKDeviceRelay b)
        {
            sdkRelay = b;
        }
        public override string ToString()
        {
            // Throws NullReferenceException if updateDevice stored a null device.
            return ab.ka(843564862) + getRelayDevice().Name;
        }
        public CPLLCSDKPairedZone(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            setRelayDevice(device);

            // Base is passed to the CPLLCSDKDeviceRelay constructor below, so it must be set
            // before that call.
            Base = this;
            Entity = this;
            // Only the SDK relay is disposed through disposeWrapper. Unlike the switch, there is
            // no helper object.
            disposeWrapper = disposeSdkRelay;

            _module = ab.ka(843564921);
            isTesting = testing;
            Settings.isTesting = testing;
            // Sensor category, paired with hasActions and hasFeedbackActions false further down:
            // the zone only reports state.
            UxCategory = DeviceUxCategory.Sensor;

            Settings.ui = ab.ka(843565624);
            Settings.hasAuto = false;
            Settings.coverType = ab.ka(843564816);
            Settings.uiTitle = ab.ka(843564816);

            Settings.iconClose = ab.ka(843563948);
            // The closed feedback text uses the same ab.ka argument as textClose. The open side
            // below does the same with textOpen.
            Settings.textClose = ab.ka(843564805);
            Settings.uiClose = string.Empty;
            Settings.uiCloseFeedback = ab.ka(843564805);

            Settings.iconOpen = ab.ka(843563085);
            Settings.textOpen = ab.ka(843564810);
            Settings.uiOpen = string.Empty;
            Settings.uiOpenFeedback = ab.ka(843564810);

            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = true;
            Settings.promptPin = false;
            Settings.promptAuto = false;
            Settings.promptAutoSeconds = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = true;

            Settings.defClick = false;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = ab.ka(843489878);

            // Events are on and actions off. eatClick is set together with promptClick false and
            // defClick false.
            Settings.hasEvents = true;
            Settings.hasActions = false;
            Settings.hasFeedbackActions = false;
            Settings.eatClick = true;


            // The SDK relay must exist before attributes, and attributes come before properties.
            // ApplyConfigurationItems is handed over as the attribute callback.
            setSdkRelay(new CPLLCSDKDeviceRelay(Base, getRelayDevice()));
            getSdkRelay().establishAttributes(ApplyConfigurationItems);
            getSdkRelay().establishProperties();

        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(ab.ka(843565008) + getRelayDevice().Name + ab.ka(843576748));
            // Casting throws InvalidCastException when the device is not a SOLNOTECRelayDevice.
            // The log before it shows the previous name.
            setRelayDevice((SOLNOTECRelayDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke(string.Format(ab.ka(843480155), ab.ka(843564921), getRelayDevice().Name, isTesting));

            _name = getRelayDevice().Name;

            // The console and exception handlers are in place before the SDK relay's Link is
            // called.
            getSdkRelay().onConsole = toConsole;
            getSdkRelay().onException = onException;

            getSdkRelay().Link();
        }


        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format(ab.ka(843565659), ab.ka(843564921), getRelayDevice().Name, action, stepId));

            // This fixed step id makes the method return null immediately, with no base handling
            // and no setup.
            if (stepId == ab.ka(843492144))
                return null;

            base.ApplyConfigurationItems(action, stepId, values);

            // Setup is skipped while eDict still holds entries after the base call. It runs on the
            // first call that leaves eDict empty.
            if (eDict.Count == 0)
            {
                getSdkRelay().RetrieveAttributes();
                getSdkRelay().establishActions();
                getSdkRelay().establishEvents();
                getSdkRelay().handleInitialization();
                // An update is pushed to the SDK relay before the definition-changed event and
                // onEnd, as in the switch wrapper.
                getSdkRelay().update();

                base.RaiseDefinitionChangedEvent();
                onEnd();

                // Polls once at the end of setup, only for devices whose hasPolling is set.
                if (getRelayDevice().hasPolling)
                    getRelayDevice().pollingUpdate();
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            getSdkRelay().update();
        }

        public override void onInitialize()
        {
            getSdkRelay().updateUIInitialize();
        }

        public override void onUpdate()
        {
            getSdkRelay().updateUI();
        }

        private void disposeSdkRelay()
        {
            // The ?. covers disposal before the SDK relay was assigned.
            getSdkRelay()?.Dispose();
        }
    }
}
