namespace SOLNOTEC.Constants
{
    /// <summary>Keys and names shared by the device models.</summary>
    public static class SOLNOTECConstants
    {
        /// <summary>The available property: licensed and the device available.</summary>
        public const string STRING_SOLNOTEC_SDK_LICENCESTATE = SOLNOTEC.SDK.SOLNOTECProperty.property_available;

        /// <summary>The device's name in a list (the item CPLLCIO.addListName registers).</summary>
        public const string STRING_SOLNOTEC_ND_LISTNAME = "ListName";

        /// <summary>Relay actions, their relay list (property and parameter) and time parameter (seconds).</summary>
        public const string STRING_SOLNOTEC_ACTION_ON = "RelayOn";
        /// <summary>
        /// The _DESCRIPTION values are display text; the others are the action and parameter keys.
        /// </summary>
        public const string STRING_SOLNOTEC_ACTION_ON_DESCRIPTION = "Relay On";
        public const string STRING_SOLNOTEC_ACTION_OFF = "RelayOff";
        public const string STRING_SOLNOTEC_ACTION_OFF_DESCRIPTION = "Relay Off";
        /// <summary>
        /// RelayTimer turns the relay on for the number of seconds in the Seconds parameter.
        /// </summary>
        public const string STRING_SOLNOTEC_ACTION_TIMER = "RelayTimer";
        public const string STRING_SOLNOTEC_ACTION_TIMER_DESCRIPTION = "Relay On for a Time";
        /// <summary>
        /// Names both the relay list property and the action parameter that picks the relays.
        /// </summary>
        public const string STRING_SOLNOTEC_ACTION_LIST = "Relays";
        public const string STRING_SOLNOTEC_ACTION_TIME = "Seconds";
    }
}
