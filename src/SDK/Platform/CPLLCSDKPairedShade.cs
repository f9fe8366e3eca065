#region header
#define DLLCSDKPairedShadePresent
#define DLLCSDKDeviceTriStatePresent
#define DLLCSDKDeviceShadePresent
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
#if DLLCSDKPairedShadePresent
//EXCLUDEEND

#region extension

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedShade
         : CPLLCSDKPlatformExtension
    {

        #region constructor
        public CPLLCSDKPairedShade(CPLLCSDKPlatform owner, SOLNOTECTriStateDevice device, bool testing = false, bool native = false, bool position = false)
            : base(owner, device.ID)
        {
            Device = device;
            setTriStateDevice(device);
//EXCLUDESTART
            Base = this;
            Entity = this;
            disposeWrapper = disposeDevices;
            _module = "PalCoPshe";
//EXCLUDEEND
            isTesting = testing;
//EXCLUDESTART
            Settings.isTesting = testing;
//EXCLUDEEND
            UxCategory = DeviceUxCategory.Shade;

            SOLNOTECCoverDevice cover = device as SOLNOTECCoverDevice;
            if (native && cover != null)
            {
                setupNative(cover, position);
            }
            else
            {
                Settings.ui = "--AppSig-FB_uiIndicator_41";
                Settings.hasAuto = true;
                Settings.coverType = "Curtain";
                Settings.uiTitle = "--AppSig-FB_uiIndicator_80";
                Settings.isDevice = true;
                Settings.iconClose = "LeftSquare";
                Settings.textClose = "a--";
                Settings.uiClose = "--AppSigAction_uiIndicator_K";
                Settings.uiCloseFeedback = "----3ee";
                Settings.uiClosing = "--AppSigAction_uiIndicator_41";
                Settings.hasClose = true;
                Settings.iconStop = "Fluorescent_UV_Tubes_06";
                Settings.textStop = "--AppSigAction_uiIndicator_67";
                Settings.uiStop = "--AppSigFB_uiIndicator_88";
                Settings.uiOpening = "--AppSigAction_uiIndicator_40";
                Settings.iconOpen = "----3j";
                Settings.textOpen = "--AppSigAction_uiIndicator_88";
                Settings.uiOpen = "----3Js";
                Settings.uiOpenFeedback = "----3eO";
                Settings.hasOpen = true;
                Settings.uiAutoMinutes = "--AppSigAction_uiIndicator_80";
                Settings.uiAutoSeconds = "--AppSigAction_uiIndicator_82";
                Settings.promptScreen = true;
                Settings.promptFields = true;
                Settings.promptAuto = true;
                Settings.promptAutoSeconds = true;
                Settings.promptStop = device.hasStop;
                Settings.promptTransition = true;
                Settings.promptIcons = true;
                Settings.defAuto = "----2j";
                setSdkTriState(new CPLLCSDKDeviceTriState(Base, getTriStateDevice()));
                //EXCLUDESTART
                getSdkTriState().establishAttributes(ApplyConfigurationItems);
                getSdkTriState().establishProperties();
                //EXCLUDEEND
            }
        }
#endregion
//EXCLUDESTART
        SOLNOTECTriStateDevice _triStateDevice = default(SOLNOTECTriStateDevice);
        SOLNOTEC.SDK.Device.CPLLCSDKDeviceTriState _sdkTriState = default(SOLNOTEC.SDK.Device.CPLLCSDKDeviceTriState);
        SOLNOTEC.SDK.Device.CPLLCSDKDeviceShade _sdkShade = default(SOLNOTEC.SDK.Device.CPLLCSDKDeviceShade);

        SOLNOTECTriStateDevice getTriStateDevice() { return _triStateDevice; }
        void setTriStateDevice(SOLNOTECTriStateDevice value)
        {
            _triStateDevice = value;
        }
        SOLNOTEC.SDK.Device.CPLLCSDKDeviceTriState getSdkTriState() { return _sdkTriState; }
        void setSdkTriState(SOLNOTEC.SDK.Device.CPLLCSDKDeviceTriState value)
        {
            _sdkTriState = value;
        }
        SOLNOTEC.SDK.Device.CPLLCSDKDeviceShade getSdkShade() { return _sdkShade; }
        void setSdkShade(SOLNOTEC.SDK.Device.CPLLCSDKDeviceShade value)
        {
            _sdkShade = value;
        }
        //EXCLUDEEND
                #region AbstractMethods

                public override string ToString()
        {
            return "--CPLLCSDKDeviceTriState: " + getTriStateDevice().Name;
        }
        void setupNative(SOLNOTECCoverDevice device, bool hasPosition)
        {
//EXCLUDESTART
            onConsole?.Invoke(String.Format("HHCRPViElededidMPjsSKJnNpdj{0}:{1} UMPjdj {2} ifPOVVjdj {3}", "CPLLCSDKPairedShade", device.Name, hasPosition, device.hasTransition));
            Settings.isSerial = false;
            Settings.isDevice = true;
            Settings.coverType = "Curtain";
            Settings.hasActions = false;
            Settings.hasEvents = false;
            Settings.hasUi = false;
            Settings.hasClick = false;
            Settings.hasTileOnly = false;
            Settings.hasPin = false;
            Settings.defHome = false;
            Settings.defRoom = false;
            Settings.defClick = false;
            Settings.defFeedback = false;
            Settings.defTileOnly = false;
            Settings.promptTransition = device.hasTransition;
            this.removePropertiesUI();
            setSdkShade(new CPLLCSDKDeviceShade(this, device));
            getSdkShade().hasPosition = hasPosition;
            getSdkShade().establishAttributes(ApplyConfigurationItems);
//EXCLUDEEND
        }
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
//EXCLUDESTART
            onConsole?.Invoke("PaldhCChdjdj" + getTriStateDevice().Name + "kjdaSHdjdj");
            setTriStateDevice((SOLNOTECTriStateDevice)device);
//EXCLUDEEND
        }
        public override void Link()
        {
//EXCLUDESTART
            onConsole?.Invoke(String.Format("HGpdUZGhLHPNMhKLHRLHuzOBCuzcLHKdCuz {0} PCdj {1} ifTEdj {2} MHMj {3}", "CPLLCSDKPairedShade", getTriStateDevice().Name, isTesting, getSdkShade() != null));
            _name = getTriStateDevice().Name;
            try
            {
                if (getSdkShade() != null)
                {
                    getSdkShade().onConsole = toConsole;
                    getSdkShade().onException = new Action<string, Exception>(onException);
                    getSdkShade().Link();
                }
                else
                {
                    getSdkTriState().onConsole = toConsole;
                    getSdkTriState().onException = new Action<string, Exception>(onException);
                    getSdkTriState().Link();
                }
            }
            catch (Exception ex)
            {
                onException("HHCRPPWLHBHKLidhPXJdj dj", ex);
            }
//EXCLUDEEND
        }

        public override void onLicenseExpired()
        {
//EXCLUDESTART
            onConsole?.Invoke("PaldhCChdjdj" + getTriStateDevice().Name + "LPSPCM0jO");
            if (getSdkShade() != null)
                getSdkShade().licenseStateChanged(false);
            else
                base.onLicenseExpired();
//EXCLUDEEND
        }
        public override void onIsLicensed()
        {
//EXCLUDESTART
            onConsole?.Invoke("PaldhCChdjdj" + getTriStateDevice().Name + "LPSPCM1jO");
            if (getSdkShade() != null)
                getSdkShade().licenseStateChanged(true);
            else
                base.onIsLicensed();
//EXCLUDEEND
        }
//EXCLUDESTART
        void establishFavoriteActions()
        {
            var _device = getTriStateDevice() as SOLNOTECCoverDevice;
            onConsole?.Invoke(String.Format("HGpdHHYCRPPWLHUZLHHOujOsOedwdjHOwdsokhj {0}:{1} ptPO jo scMHowdjHOwdsokhj {2} gauPO 0uwhdj {3}", "CPLLCSDKPairedShade", getTriStateDevice().Name, _device?.hasFavorite, _device?.hasSaveFavorite));
            SOLNOTECAction.Remove(this, "uizmk1");
            SOLNOTECAction.Remove(this, "uizmk2");
            if (_device == null) return;
            if (_device.hasFavorite)
            {
                SOLNOTECAction.SQ(this, "uizmk1", "uizmk5").onExecuted =
                (action, values) =>
                {
                    onConsole?.Invoke(String.Format("HHCRPPWLHCMT --cspqdMOWCtKCPLLCSDKPairedShade:{0} action {1}", getTriStateDevice().Name, action));
                    _device.setFavorite();
                };
            }
            if (_device.hasSaveFavorite)
            {
                SOLNOTECAction.SQ(this, "uizmk2", "uizmk3").onExecuted =
                (action, values) =>
                {
                    onConsole?.Invoke(String.Format("HHCRPPWLHCMT --cspqdSLhvjjPMLHI {0} action {1}", getTriStateDevice().Name, action));
                    _device.saveFavorite();
                };
            }
        }
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("CHRPViCRTEPaC --cSHdPSkLPSPPlieISnfpdj {0}:{1} vi {2} EL {3}", "CPLLCSDKPairedShade", getTriStateDevice().Name, action, stepId));
            // do not do anything with FIN requests
            if (stepId == "Finish")
            {
                return null;
            }

            base.ApplyConfigurationItems(action, stepId, values); // Pass it to each of the items

            if (eDict.Count == 0)
            {
                establishFavoriteActions();
            }

            if (eDict.Count == 0 && getSdkShade() != null)
            {
                getSdkShade().handleInitialization();
                base.RaiseDefinitionChangedEvent();
                if (getTriStateDevice().hasPolling) getTriStateDevice().pollingUpdate();
                return handleApplyConfigurationItemsReturn();
            }
            
            if (eDict.Count == 0)
            {
                getSdkTriState().RetrieveAttributes();
                getSdkTriState().establishActions();
                getSdkTriState().establishEvents();
                getSdkTriState().handleInitialization();
                base.RaiseDefinitionChangedEvent();
                onEnd();
                if (getTriStateDevice().hasPolling) getTriStateDevice().pollingUpdate();
            }

            return handleApplyConfigurationItemsReturn();
        }
//EXCLUDEEND
        public override void Update()
        {
//EXCLUDESTART
            if (getSdkShade() != null)
            {
                onConsole?.Invoke(String.Format("HHCRPPljejeliJjdjWLHBILIPTHE {0}:{1} PNLLjdj {2} state {3} ifAVjdj {4}", "CPLLCSDKPairedShade", getTriStateDevice().Name, isLicensed, getTriStateDevice().state, getTriStateDevice().isAvailable));
                if (isLicensed)
                {
                    getSdkShade().Update();
                }
            }
            else
            {
                getSdkTriState().update();
            }
//EXCLUDEEND
        }

        #endregion

        public override void onInitialize()
        {
//EXCLUDESTART
            onConsole?.Invoke("PaldhCChdjdj" + getTriStateDevice().Name + "SMCRT1INITIzKZ");
            if (getSdkShade() != null)
                getSdkShade().Update();
            else
                getSdkTriState().updateUIInitialize();
//EXCLUDEEND
        }
        public override void onUpdate()
        {
//EXCLUDESTART
            onConsole?.Invoke("PaldhCChdjdj" + getTriStateDevice().Name + "SMCRzLHP");
            if (getSdkShade() != null)
                getSdkShade().Update();
            else
                getSdkTriState().updateUI();
//EXCLUDEEND
        }
//EXCLUDESTART
        void disposeDevices()
        {
            getSdkTriState()?.Dispose();
            getSdkShade()?.Dispose();
        }
//EXCLUDEEND
    }
}

#endregion
//EXCLUDESTART
#endif
//EXCLUDEEND
