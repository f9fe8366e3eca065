using System;
using System.Linq;

namespace SOLNOTEC.SDK.Tailwind.Platform
{
    public partial class Platform
    {
        public const string BASE_NAMESPACE = "Tailwind";                  // module name: logs, debug switch, licence
        public const string BASE_DEFAULT_URL = "https://SOLNOTEC.net";    // shown on the settings step
        public const string BASE_SUPERTYPE = "SOLNOTEC.Tailwind";         // product id for the licence

        /// <summary>
        /// Checks the Local API key at each typed address: false when a controller refuses it, true when one accepts
        /// it, null when none was typed or none answered (an address that didn't answer gets an error).
        /// </summary>
        private bool? checkLocalKey(string key, string addresses)
        {
            bool? linked = null;
            // Addresses may be split by commas, semicolons or whitespace. Empty entries drop out,
            // and a repeat differing only in case is checked once, so "a, A;b" checks a and b.
            foreach (string address in (addresses ?? string.Empty).Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                bool? login = handler.checkLogin(address, key);
                // One refusal ends the check as false, even after another controller accepted the
                // key.
                if (login == false)
                {
                    return false;
                }
                if (login == true)
                {
                    linked = true;
                }
                else
                {
                    // No answer marks the address item, but the remaining addresses are still
                    // tried.
                    invalidIPAddress();
                }
            }
            // Also null when no address was typed; the key then goes unchecked here.
            return linked;
        }
    }
}

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>Console texts.</summary>
    public static class LOG
    {
        public const string CONTROLLER_APPLY_CONFIGURATION = "{0}: ApplyConfigurationItems action={1} step={2}";
        public const string CONTROLLER_DISCOVER_BEGIN = "Discovery begins, key ";
        public const string WITH = " with the typed addresses";
        public const string CONTROLLER_DISCOVER_RESTART_INVALID_TOKEN = "Discovery found nothing: trying again";
        public const string CONTROLLER_DISPOSE = "Dispose ";
        public const string CONTROLLER_DISPOSED = "Controller disposed";
        public const string CONTROLLER_HANDLEDEBUG = "Debug switch changed";
        public const string CONTROLLER_INVALID_TOKEN = "A controller refused the Local API key";
        public const string CONTROLLER_ON_ADD_BEGIN = "Pairing door ";
        public const string CONTROLLER_SETUP_FRAMEWORK = "Setting up the configuration";
        public const string CONTROLLER_SETUP_HANDLER = "Setting up the controller handler";
        public const string CONTROLLER_UPDATE = "Door changed ";
        public const string LICENSE_STATE_CHANGED = "Licensed: {0}";
    }

    /// <summary>Where an exception happened.</summary>
    public static class EX_AREA
    {
        public const string APPLY_CONFIGURATION = "ApplyConfigurationItems";
        public const string CONSTRUCTOR = "Constructor";
        public const string CONTROLLER_ON_ADD = "onAdd";
        public const string CONTROLLER_ON_UPDATE = "onDeviceUpdate";
        public const string DISPOSE = "Dispose";
        public const string ON_CHANGED = "onChanged";
        public const string TRY_DISCOVERY = "tryDiscoveryAsync";
    }

    /// <summary>Configuration steps.</summary>
    public static class CONFIG_STEP
    {
        public const string SETTINGS = "Settings";
        /// <summary>
        /// Same text as SOLNOTECLiterals.STEP_POLLING.
        /// </summary>
        public const string SWR = "Finish";
    }

    /// <summary>Configuration item ids.</summary>
    public static class SETTINGS_KEY
    {
        public const string CLIENT_ID = "LocalKey";                        // the Local API key
        /// <summary>
        /// Sharing the id of CPLLCIO.cErrAddress makes an invalid IP address error show on this
        /// item.
        /// </summary>
        public const string CLIENT_SECRET = CPLLCIO.cErrAddress;          // the controller addresses: where an invalid IP address shows
    }

    /// <summary>Configuration item titles.</summary>
    public static class SETTINGS_HELP
    {
        public const string CLIENT_ID = "Local API Key";
        public const string CLIENT_SECRET = "Controller Addresses";
        public const string TIMER = "Seconds between polls of the controllers";
    }

    /// <summary>Configuration item descriptions.</summary>
    public static class SETTINGS_DEFAULT
    {
        public const string CLIENT_ID = "The 6-digit Local Control Key from the Tailwind web dashboard";
        public const string CLIENT_SECRET = "IP addresses (or host:port) of the controllers, separated by commas; leave empty to find them on the network";
    }

    /// <summary>What a configuration error maps to.</summary>
    public static class ERRORS
    {
        /// <summary>
        /// The error id that errorsOn attaches to both the key and the address items.
        /// </summary>
        public const string LINK = CPLLCIO.cErrToken;
    }
}
