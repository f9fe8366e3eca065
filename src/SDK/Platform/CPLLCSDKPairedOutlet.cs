#region header
#define DLLCSDKPairedOutletPresent
#define DLLCSDKDeviceRelayPresent
#undef  Is_Arrayed
#undef  Is_Sequential
#undef  Is_RelMan_Equip
#undef  Is_RelMan_Room
#undef  Is_RelMan_ListSoloEquip
#undef  Is_RelMan_ListEquip
#define DellSDK
#undef  DnetSDK
#undef USE_FEEDBACK
#define DUSEECTIONS

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Crestron.SimplSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;


using Crestron.DeviceDrivers.SDK.EntityModel;
using DriverEntityValue = Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.UX;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

using DelegateDataDrivenConfigurationController = Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController;
#endregion
//EXCLUDESTART
#if DLLCSDKPairedOutletPresent
//EXCLUDEEND

#region exension

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedOutlet
         : CPLLCSDKPlatformExtension
    {

        #region constructor
        public CPLLCSDKPairedOutlet(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            setRelayDevice(device);
//EXCLUDESTART
            Base = this;
            Entity = this;
            disposeWrapper = disposeDevices;
            _module = "PalCoOxLet";
//EXCLUDEEND
            isTesting = testing;
//EXCLUDESTART
            Settings.isTesting = testing;
//EXCLUDEEND
            UxCategory = DeviceUxCategory.Outlet;
            Settings.ui = "--AppSig-FB_uiIndicator_K";
            Settings.coverType = "Switchp";
            Settings.uiTitle = "--AppSig-FB_uiIndicator_80";
            Settings.isDevice = true;
            Settings.iconClose = "LigthButton02_Off";
            Settings.textClose = "sa--OFFjo";
            Settings.uiClose = "--AppSigAction_uiIndicator_K";
            Settings.uiCloseFeedback = "--AppSigAction_uiIndicator_K";
            Settings.hasClose = true;
            Settings.iconOpen = "LigthButton02_On";
            Settings.textOpen = "----2jO";
            Settings.uiOpen = "--AppSigAction_uiIndicator_25";
            Settings.uiOpenFeedback = "--AppSigAction_uiIndicator_25";
            Settings.hasOpen = true;
            Settings.promptScreen = true;
            Settings.promptClick = true;
            Settings.promptFields = true;
            Settings.promptPin = true;
            Settings.promptAuto = true;
            Settings.promptAutoSeconds = true;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = true;
            Settings.promptPolling = this.getRelayDevice().hasPolling;
            Settings.promptIcons = true;
            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = "----2jO";
            Settings.useOnlyFeedback = false;
            Settings.forceFeedback = false;
            this.Settings.hasActions = true;
            this.Settings.hasEvents = true;
            setSdkRelay(new CPLLCSDKDeviceRelay(Base, getRelayDevice()));
            if (owner.hasPoweredProtection())
            {
                getSdkRelay().addAttributes = addAttributes;
            }
            //EXCLUDESTART
            getSdkRelay().establishAttributes(ApplyConfigurationItems);
            getSdkRelay().establishProperties();
            //EXCLUDEEND

            if (owner.hasPoweredProtection())
            {
                _protection = new ProtectionMechanismOfPowered(this, device);
            }
        }
#endregion
//EXCLUDESTART
        SOLNOTECRelayDevice _relayDevice = default(SOLNOTECRelayDevice);
        ProtectionMechanismOfPowered _protection = default(ProtectionMechanismOfPowered);
        SOLNOTEC.SDK.Device.CPLLCSDKDeviceRelay _sdkRelay = default(SOLNOTEC.SDK.Device.CPLLCSDKDeviceRelay);

        SOLNOTECRelayDevice getRelayDevice() { return _relayDevice; }
        void setRelayDevice(SOLNOTECRelayDevice value)
        {
            _relayDevice = value;
        }
        SOLNOTEC.SDK.Device.CPLLCSDKDeviceRelay getSdkRelay() { return _sdkRelay; }
        void setSdkRelay(SOLNOTEC.SDK.Device.CPLLCSDKDeviceRelay value)
        {
            _sdkRelay = value;
        }
        //EXCLUDEEND
                #region AbstractMethods

                public override string ToString()
        {
            return "--CPLLCSDKDeviceRelay: " + getRelayDevice().Name;
        }
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
//EXCLUDESTART
            onConsole?.Invoke("PaldgOChdjdj" + getRelayDevice().Name + "kjdaSHdjdj");
            setRelayDevice((SOLNOTECRelayDevice)device);
//EXCLUDEEND
        }
        public override void Link()
        {
//EXCLUDESTART
            onConsole?.Invoke(String.Format("HGpddgOLHKHOHPRVVIKObsdj LHOLHdjHP {0} PCdj {1} TEdj {2}", "CPLLCSDKPairedOutlet", getRelayDevice().Name, isTesting));
            _name = getRelayDevice().Name;
            getSdkRelay().onConsole = toConsole;
            getSdkRelay().onException = onException;
            getSdkRelay().Link();
            if (_protection != null)
            {
                _protection.Link(toConsole, onException);
            }
//EXCLUDEEND
        }
//EXCLUDESTART
        protected override Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("CHRPViCRTEPaC --cOLPSP {0}:{1} vi {2} EL {3}", "CPLLCSDKPairedOutlet", getRelayDevice().Name, action, stepId));
            // do not do anything with FIN requests
            if (stepId == "Finish")
            {
                return null;
            }

            base.ApplyConfigurationItems(action, stepId, values); // Pass it to each of the items

            if (eDict.Count == 0)
            {
                getSdkRelay().RetrieveAttributes();
                getSdkRelay().establishActions();
                getSdkRelay().establishEvents();
                getSdkRelay().handleInitialization();
                getSdkRelay().update();
                base.RaiseDefinitionChangedEvent();
                onEnd();
                if (getRelayDevice().hasPolling) getRelayDevice().pollingUpdate();
                if (_protection != null && _attributes.wasReceived("AsLight"))
                {
                    _protection.setOwnerDevice(_attributes.getBool("AsLight"));
                }
            }
            return handleApplyConfigurationItemsReturn();
        }
        public override void Update()
        {
            getSdkRelay().update();
            _protection?.Update();
        }
        #endregion

        public override void onInitialize()
        {
            getSdkRelay().updateUIInitialize();
        }
        public override void onUpdate()
        {
            getSdkRelay().updateUI();
        }
        private void addAttributes()
        {
            _attributes.addAsLight(false);
        }
        void disposeDevices()
        {
            getSdkRelay()?.Dispose();
            _protection?.Dispose();
        }
//EXCLUDEEND
    }
}

#endregion
//EXCLUDESTART
#endif
//EXCLUDEEND
