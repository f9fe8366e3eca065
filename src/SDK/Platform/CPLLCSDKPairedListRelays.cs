#region header
#define DLLCSDKPairedListRelaysPresent
#define DLLCSDKDeviceListRelaysPresent
#undef  Is_Arrayed
#undef  Is_Sequential
#undef  Is_RelMan_Equip
#undef  Is_RelMan_Room
#undef  Is_RelMan_ListSoloEquip
#undef  Is_RelMan_ListEquip
#define DellSDK
#undef  DnetSDK
#undef USE_FEEDBACK
#define DUSEXecutions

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
#if DLLCSDKPairedListRelaysPresent
//EXCLUDEEND

#region exension

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedListRelays
         : CPLLCSDKPlatformExtension
    {
        //EXCLUDESTART
#region fields and attributes
        SOLNOTECBaseDevice _baseDevice = default(SOLNOTECBaseDevice);
        SOLNOTEC.SDK.Device.CPLLCSDKDeviceListRelays _sdkListRelays = default(SOLNOTEC.SDK.Device.CPLLCSDKDeviceListRelays);

        public Action<CPLLCSDKPairedListRelays> onApplied = (internalEvent) => { };

        private readonly Dictionary<int, SOLNOTECRelayDevice> _relays = new Dictionary<int, SOLNOTECRelayDevice>();
        private readonly Dictionary<int, string> _names = new Dictionary<int, string>();

        public CPLLCSDKPairedListRelays(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            setBaseDevice(device);
            Base = this;
            Entity = this;
            disposeWrapper = () => getSdkListRelays()?.Dispose();
            remake = debugging =>
            {
                CPLLCSDKPairedListRelays fresh = new CPLLCSDKPairedListRelays(owner, getBaseDevice(), debugging);
                copyTo(fresh);
                return fresh;
            };
            _module = GetType().Name;
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Outlet;
            Settings.isDevice = true;
            Settings.promptScreen = true;
            Settings.defRoom = true;
            Settings.hasActions = true;
            setSdkListRelays(new SOLNOTEC.SDK.Device.CPLLCSDKDeviceListRelays(Base, device));
            getSdkListRelays().establishAttributes(ApplyConfigurationItems);
            getSdkListRelays().establishProperties();
        }

        SOLNOTECBaseDevice getBaseDevice() { return _baseDevice; }
        void setBaseDevice(SOLNOTECBaseDevice value)
        {
            _baseDevice = value;
        }
        SOLNOTEC.SDK.Device.CPLLCSDKDeviceListRelays getSdkListRelays() { return _sdkListRelays; }
        void setSdkListRelays(SOLNOTEC.SDK.Device.CPLLCSDKDeviceListRelays value)
        {
            _sdkListRelays = value;
        }
#endregion
        //EXCLUDEEND
#region AbstractMethods

        public override string ToString()
        {
            return "--CPLLCSDKDeviceListRelays: " + getBaseDevice().Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
//EXCLUDESTART
            onConsole?.Invoke("PaldgChdjdj" + getBaseDevice().Name + "kjdaSHdjdj");
            setBaseDevice(device);
//EXCLUDEEND
        }

        public override void Link()
        {
//EXCLUDESTART
            onConsole?.Invoke(string.Format("HGpdgcLHCRMKdj --LHdjHP {0} PCdj {1} TEdj {2}", "CPLLCSDKPairedListRelays", getBaseDevice().Name, isTesting));
            _name = getBaseDevice().Name;
            getSdkListRelays().onConsole = toConsole;
            getSdkListRelays().onException = onException;
            getSdkListRelays().Link();
//EXCLUDEEND
        }

        public void setRelay(int index, SOLNOTECRelayDevice relay)
        {
//EXCLUDESTART
            onConsole?.Invoke(string.Format("HGpddciLHXEdj --DRdj SHdj MLdj {0}:{1} dj {2}", "CPLLCSDKPairedListRelays", getBaseDevice().Name, index, relay?.Name));
            lock (_relays)
            {
                _relays[index] = relay;
            }
            getSdkListRelays().setRelay(index, relay);
//EXCLUDEEND
        }
        //EXCLUDESTART
        void copyTo(CPLLCSDKPairedListRelays destination)
        {
            onConsole?.Invoke("PaldgChdjdj" + getBaseDevice().Name + "LPSPdjAdj");

            List<KeyValuePair<int, SOLNOTECRelayDevice>> relays = null;
            List<KeyValuePair<int, string>> names = null;
            lock (_relays)
            {
                relays = new List<KeyValuePair<int, SOLNOTECRelayDevice>>(_relays);
                names = new List<KeyValuePair<int, string>>(_names);
            }
            destination.onApplied = this.onApplied;
            destination.Settings.uiTitle = Settings.uiTitle;
            destination.Settings.eventItem = Settings.eventItem;
            destination.Settings.iconClose = Settings.iconClose;
            destination.Settings.isDevice = Settings.isDevice;
            destination.Settings.hasEvents = Settings.hasEvents;
            foreach (KeyValuePair<int, SOLNOTECRelayDevice> relay in relays)
            {
                destination.setRelay(relay.Key, relay.Value);
            }
            foreach (KeyValuePair<int, string> name in names)
            {
                destination.setDeviceName(name.Key, name.Value);
            }
        }
        //EXCLUDEEND
        public bool setDeviceName(int index, string name)
        {
//EXCLUDESTART
            onConsole?.Invoke(string.Format("HHCRpdjRdqhdjvmeddiddjSJHdjdm{0}:{1} dj-{2} dj {3}", "CPLLCSDKPairedListRelays", getBaseDevice().Name, index, name));
            lock (_relays)
            {
                _names[index] = name;
            }
            return getSdkListRelays().setDeviceName(index, name);
//EXCLUDEEND
        }

        public void refreshNames ()
        {
//EXCLUDESTART
            onConsole?.Invoke("PalCoStPcVecPaldgChdjdj" + getBaseDevice().Name + "HMDdj");
            getSdkListRelays().refreshNames();
            base.RaiseDefinitionChangedEvent();
//EXCLUDEEND
        }
//EXCLUDESTART
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("CHRPViCRTEPaC --cPLPSP {0}:{1} vi {2} EL {3}", "CPLLCSDKPairedListRelays", getBaseDevice().Name, action, stepId));
            // do not do anything with FIN requests
            if (stepId == "Finish")
            {
                return null;
            }

            base.ApplyConfigurationItems(action, stepId, values); // Pass it to each of the items

            if (eDict.Count == 0)
            {
                getSdkListRelays().RetrieveAttributes();
                getSdkListRelays().establishActions();
                getSdkListRelays().establishEvents();
                getSdkListRelays().handleInitialization();
                base.RaiseDefinitionChangedEvent();
                onEnd();
                onApplied?.Invoke(this);
            }

            return handleApplyConfigurationItemsReturn();

        }
//EXCLUDEEND
#endregion
        public override void Update()
        {
            //EXCLUDESTART
            getSdkListRelays().update();
            //EXCLUDEEND
        }
        public override void onInitialize()
        {
            //EXCLUDESTART
            getSdkListRelays().updateUIInitialize();
            //EXCLUDEEND
        }
        public override void onUpdate()
        {
            //EXCLUDESTART
            getSdkListRelays().updateUI();
            //EXCLUDEEND
        }
    }
}

#endregion
//EXCLUDESTART
#endif
//EXCLUDEEND
