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
            return ab.ka(843564705) + getRelayDevice().Name;
        }
        private bool plain;
        public bool isPlain
        {
            get { return plain; }
        }

        private void setPlain(bool b)
        {
            plain = b;
        }
        private q relayHelper;

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(ab.ka(843564869) + getRelayDevice().Name + ab.ka(843576748));
            setRelayDevice((SOLNOTECRelayDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke(string.Format(ab.ka(843480155), ab.ka(843564779), getRelayDevice().Name, isTesting));

            _name = getRelayDevice().Name;

            getSdkRelay().onConsole = toConsole;
            getSdkRelay().onException = onException;

            getSdkRelay().Link();

            if (relayHelper != null)
                relayHelper.ix(toConsole, onException);
        }


        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format(ab.ka(843565659), ab.ka(843564779), getRelayDevice().Name, action, stepId));

            if (stepId == ab.ka(843492144))
                return null;

            base.ApplyConfigurationItems(action, stepId, values);

            if (eDict.Count == 0)
            {
                getSdkRelay().RetrieveAttributes();
                getSdkRelay().establishActions();
                getSdkRelay().establishEvents();
                getSdkRelay().handleInitialization();
                getSdkRelay().update();

                base.RaiseDefinitionChangedEvent();
                onEnd();


                if (getRelayDevice().hasPolling)
                    getRelayDevice().pollingUpdate();

                if (relayHelper != null)
                    if (nd.wasReceived(ab.ka(843502095)))
                        relayHelper.iy(nd.getBool(ab.ka(843502095)));
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            getSdkRelay().update();

            relayHelper?.ejd();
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
