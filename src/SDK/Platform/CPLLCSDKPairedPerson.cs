#region header
#define DLLCSDKPairedPersonPresent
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
#if DLLCSDKPairedPersonPresent
//EXCLUDEEND

#region exension

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedPerson
         : CPLLCSDKPlatformExtension
    {

        #region constructor
        public CPLLCSDKPairedPerson(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            setRelayDevice(device);
//EXCLUDESTART
            Base = this;
            Entity = this;
            disposeWrapper = disposeDevices;
            _module = "PalCoPson";
//EXCLUDEEND
            isTesting = testing;
//EXCLUDESTART
            Settings.isTesting = testing;
//EXCLUDEEND
            UxCategory = DeviceUxCategory.Sensor;
            Settings.ui = "--AppSig-FB_uiIndicator_K";
            Settings.hasAuto = false;
            Settings.coverType = "Sofp";
            Settings.uiTitle = "--AppSig-FB_uiIndicator_80";
            Settings.iconClose = "Sofa_Off";
            Settings.textClose = "----";
            Settings.uiClose = "";
            Settings.uiCloseFeedback = "--AppSigAction_uiIndicator_K";
            Settings.iconOpen = "Sofa_On";
            Settings.textOpen = "----3";
            Settings.uiOpen = "";
            Settings.uiOpenFeedback = "--AppSigAction_uiIndicator_25";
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
            Settings.defAuto = "----2jO";
            Settings.hasEvents = true;
            Settings.hasActions = false;
            Settings.hasFeedbackActions = false;
            this.Settings.eatClick = true;
            setSdkRelay(new CPLLCSDKDeviceRelay(Base, getRelayDevice()));
            //EXCLUDESTART
            getSdkRelay().establishAttributes(ApplyConfigurationItems);
            getSdkRelay().establishProperties();
            //EXCLUDEEND
        }
#endregion
//EXCLUDESTART
        SOLNOTECRelayDevice _relayDevice = default(SOLNOTECRelayDevice);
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
            onConsole?.Invoke("PaldhOChdjdj" + getRelayDevice().Name + "kjdaSHdjdj");
            setRelayDevice((SOLNOTECRelayDevice)device);
//EXCLUDEEND
        }
        public override void Link()
        {
//EXCLUDESTART
            onConsole?.Invoke(String.Format("HGpddhdLHKHOHPRVVIKObsdj LHOLHdjHP {0} PCdj {1} TEdj {2}", "CPLLCSDKPairedPerson", getRelayDevice().Name, isTesting));
            _name = getRelayDevice().Name;
            getSdkRelay().onConsole = toConsole;
            getSdkRelay().onException = onException;
            getSdkRelay().Link();
//EXCLUDEEND
        }
//EXCLUDESTART
        protected override Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("CHRPViCRTEPaC --cdLPSP {0}:{1} vi {2} EL {3}", "CPLLCSDKPairedPerson", getRelayDevice().Name, action, stepId));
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
            }
            return handleApplyConfigurationItemsReturn();
        }
        public override void Update()
        {
            getSdkRelay().update();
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
        void disposeDevices()
        {
            getSdkRelay()?.Dispose();
        }
//EXCLUDEEND
    }
}

#endregion
//EXCLUDESTART
#endif
//EXCLUDEEND
