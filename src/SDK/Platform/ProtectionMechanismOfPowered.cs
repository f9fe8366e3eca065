using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// A paired relay's "As Light" setting: keys the relay with its platform, which then pairs it as a light instead,
    /// or pairs it back as it was when the setting is cleared.
    /// </summary>
    public class ProtectionMechanismOfPowered : IDisposable
    {
        private readonly CPLLCSDKPlatformExtension paired;
        private readonly SOLNOTECRelayDevice relay;
        private Action<string> onConsole;
        private Action<string, Exception> onException;

        public ProtectionMechanismOfPowered(CPLLCSDKPlatformExtension paired, SOLNOTECRelayDevice relay)
        {
            this.paired = paired;
            this.relay = relay;
        }

        /// <summary>
        /// Before Link, both callbacks are null, so nothing is logged and exceptions from
        /// setOwnerDevice are not reported.
        /// </summary>
        public void Link(Action<string> console, Action<string, Exception> exception)
        {
            onConsole = console;
            onException = exception;
            // relay.Name is read here and in the other methods, so relay must not be null.
            onConsole?.Invoke("ProtectionMechanismOfPowered.Link " + relay.Name);
        }

        /// <summary>Pairs the relay as a light (true) or as itself (false).</summary>
        public void setOwnerDevice(bool asLight)
        {
            onConsole?.Invoke("ProtectionMechanismOfPowered.setOwnerDevice " + relay.Name + " " + asLight);
            // getPlatform() is null until the platform pairing is set. In that case nothing is
            // keyed.
            try { paired.getPlatform()?.setKeyedRelay(relay, asLight); }
            catch (Exception e) { onException?.Invoke("ProtectionMechanismOfPowered.setOwnerDevice", e); }
        }

        /// <summary>The relay changed: nothing to do here, its light (when keyed) follows it on its own.</summary>
        public void Update() { onConsole?.Invoke("ProtectionMechanismOfPowered.Update " + relay.Name + " " + relay.isOn); }

        /// <summary>
        /// Only the console callback is cleared. The exception callback stays set.
        /// </summary>
        public void Dispose() { onConsole = null; }
    }
}
