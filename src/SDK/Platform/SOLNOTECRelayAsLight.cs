using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
    {
        private SOLNOTECRelayDevice _relay;

        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay)
        {
            setRelay(relay);

            ID = relay.ID;
            Name = relay.Name;
            Manufacturer = relay.Manufacturer;
            Model = relay.Model;
            SerialNumber = relay.SerialNumber;
            Address = relay.Address;

            hasPolling = relay.hasPolling;
            pollingSeconds = relay.pollingSeconds;
            pollingMin = relay.pollingMin;
            pollingMax = relay.pollingMax;
            isDimmable = false;
            isInitialized = true;
            // Assigned before sync, so sync's log line goes to the relay's console.
            onConsole = relay.onConsole;
            sync();
        }

        public SOLNOTECRelayDevice Relay
        {
            get => _relay;
        }

        private void setRelay(SOLNOTECRelayDevice value)
        {
            _relay = value;
        }

        public void sync()
        {
            onConsole?.Invoke("--- " + Relay.Name + " Is On: " + Relay.isOn);
            // Name is re-read too, so a renamed relay shows up on the next sync.
            Name = Relay.Name;
            isOn = Relay.isOn;
            isAvailable = Relay.isAvailable;
            I = Relay.isOn != false ? 1 : 0;
        }

        public override void setOn()
        {
            onConsole?.Invoke("--- setOn " + Name);
            Relay.setOn();
        }

        public override void setOff()
        {
            onConsole?.Invoke("--- setOff " + Name);
            Relay.setOff();
        }

        public override void setI()
        {
            onConsole?.Invoke("--- setI " + Name + ": " + I);
            // Any positive level, such as 1 or 50, turns the relay on; zero or negative turns it
            // off.
            if (I > 0)
            {
                Relay.setOn();
                return;
            }

            Relay.setOff();
        }

        public override void pollingUpdate()
        {
            onConsole?.Invoke("--- pollingUpdate " + Name);
            Relay.pollingUpdate();
        }
    }
}
