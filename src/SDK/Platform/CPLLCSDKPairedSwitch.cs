/*
 * Exposes one relay device as a switch entity, and a CPLLCSDKDeviceRelay does the SDK work. When
 * the owner reports hasPoweredProtection, the switch is plain. A plain switch gives the SDK relay
 * an addAttributes delegate and creates a ProtectionMechanismOfPowered helper. Every use of that
 * helper (Link, ApplyConfigurationItems, Update, disposal) is guarded, because it is null
 * otherwise. Configuration completes in ApplyConfigurationItems once eDict is empty. That step
 * also pushes an update, runs a poll when the device has polling, and may pass an owner flag to
 * the helper.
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
    public class CPLLCSDKPairedSwitch:CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Gives ToString, Link and logging their name. updateDevice can swap it.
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
            // Throws NullReferenceException if a null device was stored through updateDevice.
            return ab.ka(843564705) + getRelayDevice().Name;
        }
        /// <summary>
        /// Decided once, in the constructor, from the owner. It is never changed afterwards.
        /// </summary>
        private bool plain;
        public bool isPlain
        {
            get { return plain; }
        }

        private void setPlain(bool b)
        {
            plain = b;
        }
        /// <summary>
        /// Created only for plain switches and left null otherwise, which is why every use of it
        /// checks for null.
        /// </summary>
        private ProtectionMechanismOfPowered relayHelper;

        /// <summary>A switched relay; plain (it may be keyed to pair as a light) when its platform keys relays.</summary>
        public CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            setRelayDevice(device);
            Base = this;
            Entity = this;
            // Disposes the SDK relay first and then the helper. Both use ?. because the helper
            // exists only for plain switches and the SDK relay may not be assigned yet.
            disposeWrapper = () => { getSdkRelay()?.Dispose(); relayHelper?.Dispose(); };
            _module = "PairedSwitch";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Outlet;
            Settings.isDevice = true;
            Settings.coverType = "Switch";
            Settings.uiTitle = "Switch";
            Settings.iconOpen = "LigthButton02_On";
            Settings.iconClose = "LigthButton02_Off";
            Settings.textOpen = "On";
            Settings.textClose = "Off";
            Settings.hasOpen = true;
            Settings.hasClose = true;
            Settings.promptScreen = true;
            Settings.promptClick = true;
            Settings.promptFields = true;
            Settings.promptIcons = true;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.hasActions = true;
            Settings.hasEvents = true;
            // The plain flag must be known before the SDK relay is configured, because it decides
            // whether addAttributes and relayHelper get set.
            setPlain(owner.hasPoweredProtection());
            setSdkRelay(new CPLLCSDKDeviceRelay(Base, getRelayDevice()));
            if (isPlain)
            {
                // Both are assigned before establishAttributes runs below, so the delegate is
                // already present then.
                getSdkRelay().addAttributes = () => nd.addAsLight(false);
                relayHelper = new ProtectionMechanismOfPowered(this, device);
            }
            // Attributes are established with ApplyConfigurationItems as callback, and properties
            // only after that.
            getSdkRelay().establishAttributes(ApplyConfigurationItems);
            getSdkRelay().establishProperties();
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(ab.ka(843564869) + getRelayDevice().Name + ab.ka(843576748));
            // The cast throws InvalidCastException for anything that is not a SOLNOTECRelayDevice.
            // The preceding log shows the old name.
            setRelayDevice((SOLNOTECRelayDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke(string.Format(ab.ka(843480155), ab.ka(843564779), getRelayDevice().Name, isTesting));

            _name = getRelayDevice().Name;

            // The handlers are passed to the SDK relay before its Link, and the helper later
            // receives the same two.
            getSdkRelay().onConsole = toConsole;
            getSdkRelay().onException = onException;

            getSdkRelay().Link();

            // The helper links after the SDK relay and only on plain switches.
            if (relayHelper != null)
                relayHelper.Link(toConsole, onException);
        }


        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format(ab.ka(843565659), ab.ka(843564779), getRelayDevice().Name, action, stepId));

            // This fixed step id short-circuits with null and skips both the base call and setup.
            if (stepId == ab.ka(843492144))
                return null;

            base.ApplyConfigurationItems(action, stepId, values);

            // Setup waits until eDict is empty after the base call.
            if (eDict.Count == 0)
            {
                getSdkRelay().RetrieveAttributes();
                getSdkRelay().establishActions();
                getSdkRelay().establishEvents();
                getSdkRelay().handleInitialization();
                // Unlike the shower and snow-melt wrappers, this pushes an update to the SDK relay
                // right after initialization and before the definition-changed event.
                getSdkRelay().update();

                base.RaiseDefinitionChangedEvent();
                onEnd();


                // Polling runs last, after onEnd, and only when the device's hasPolling is set.
                if (getRelayDevice().hasPolling)
                    getRelayDevice().pollingUpdate();

                // Only when relayHelper exists and nd.wasReceived returns true for this key is
                // nd.getBool for the same key passed to setOwnerDevice.
                if (relayHelper != null)
                    if (nd.wasReceived(ab.ka(843502095)))
                        relayHelper.setOwnerDevice(nd.getBool(ab.ka(843502095)));
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            getSdkRelay().update();

            // The helper updates after the SDK relay and is skipped on non-plain switches.
            relayHelper?.Update();
        }

        public override void onInitialize()
        {
            getSdkRelay().updateUIInitialize();
        }

        public override void onUpdate()
        {
            getSdkRelay().updateUI();
        }

    }
}
