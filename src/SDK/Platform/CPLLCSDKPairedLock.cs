#region header
#define DLLCSDKPairedLockPresent
#define DLLCSDKDeviceLockPresent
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
using System.Threading;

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
#if DLLCSDKPairedLockPresent
//EXCLUDEEND

#region exension

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedLock
         : CPLLCSDKPlatformExtension
    {

        #region constructor
        public CPLLCSDKPairedLock(CPLLCSDKPlatform owner, SOLNOTECLockDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            setLockDevice(device);
//EXCLUDESTART
            Base = this;
            Entity = this;
            disposeWrapper = disposeDevices;
            _module = "PalCoSPeLo";
//EXCLUDEEND
            isTesting = testing;
//EXCLUDESTART
            Settings.isTesting = testing;
//EXCLUDEEND
            UxCategory = DeviceUxCategory.Lock;
            Settings.hasUi = false;
            Settings.hasActions = true;
            Settings.hasEvents = true;
            getLockDevice().hasStop = false;
            this.removePropertiesUI();
            setSdkLock(new CPLLCSDKDeviceLock(Base, getLockDevice()));
            //EXCLUDESTART
            getSdkLock().establishAttributes(ApplyConfigurationItems);
            getSdkLock().establishProperties();
            //EXCLUDEEND
        }
#endregion
//EXCLUDESTART
        SOLNOTECLockDevice _lockDevice = default(SOLNOTECLockDevice);
        SOLNOTEC.SDK.Device.CPLLCSDKDeviceLock _sdkLock = default(SOLNOTEC.SDK.Device.CPLLCSDKDeviceLock);

        SOLNOTECLockDevice getLockDevice() { return _lockDevice; }
        void setLockDevice(SOLNOTECLockDevice value)
        {
            _lockDevice = value;
        }
        SOLNOTEC.SDK.Device.CPLLCSDKDeviceLock getSdkLock() { return _sdkLock; }
        void setSdkLock(SOLNOTEC.SDK.Device.CPLLCSDKDeviceLock value)
        {
            _sdkLock = value;
        }
        //EXCLUDEEND
                #region AbstractMethods

                public override string ToString()
        {
            return "--CPLLCSDKDeviceLock: " + getLockDevice().Name;
        }
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
//EXCLUDESTART
            onConsole?.Invoke("PaldgLHjO --LHPMKCProfhdjdj" + getLockDevice().Name + "kjdaSHdjdj");
            setLockDevice((SOLNOTECLockDevice)device);
//EXCLUDEEND
        }
        public override void Link()
        {
//EXCLUDESTART
            onConsole?.Invoke(String.Format("HGpddgqRLKHOHPRVVIKObsdj LHOLHdjHP {0} PCdj {1} TEdj {2}", "CPLLCSDKPairedLock", getLockDevice().Name, isTesting));
            _name = getLockDevice().Name;
            getSdkLock().onConsole = toConsole;
            getSdkLock().onException = onException;
            getSdkLock().Link();
//EXCLUDEEND
        }
        public override void Update()
        {
//EXCLUDESTART
            getSdkLock().Update();
//EXCLUDEEND
        }
        public override void onLicenseExpired() { getSdkLock().licenseStateChanged(false); }
        public override void onIsLicensed() { getSdkLock().licenseStateChanged(true); }
        public override void Trigger(string user)
        {
//EXCLUDESTART
            onConsole?.Invoke("PaldgCMPC --MdjCPLLCSDKDeviceShade:" + getLockDevice().Name + " ob " + user);
            if (Events.ContainsKey(user))
                Events[user].Trigger();
//EXCLUDEEND
        }
//EXCLUDESTART
        protected override Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("CHRPViCRTEPaC --cLPSP {0}:{1} vi {2} EL {3}", "CPLLCSDKPairedLock", getLockDevice().Name, action, stepId));
            // do not do anything with FIN requests
            if (stepId == "Finish")
            {
                return null;
            }

            base.ApplyConfigurationItems(action, stepId, values); // Pass it to each of the items

            if (eDict.Count == 0)
            {
                getSdkLock().RetrieveAttributes();
                getSdkLock().establishActions();
                getSdkLock().establishEvents();
                getSdkLock().handleInitialization();
                base.RaiseDefinitionChangedEvent();
                onEnd();
                if (getLockDevice().hasPolling) getLockDevice().pollingUpdate();
            }

            return handleApplyConfigurationItemsReturn();
        }
        void disposeDevices()
        {
            getSdkLock()?.Dispose();
        }
//EXCLUDEEND
        #endregion
    }
}

#endregion
//EXCLUDESTART
#endif
//EXCLUDEEND
