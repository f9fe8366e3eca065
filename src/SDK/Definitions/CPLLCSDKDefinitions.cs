/*
 * Names the lock model's entity properties, actions, action parameters and events as string
 * constants grouped by kind. The quoted string is the key itself, so changing one changes what the
 * entity exposes, while code refers only to the member name.
 */
namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>Names of the entity properties, actions, parameters and events of the lock model.</summary>
    public static class CPLLCSDKDefinitions
    {
        /// <summary>Property names.</summary>
        public static class Properties
        {
            /// <summary>The device is available (licensed and online): the one available key.</summary>
            public const string deviceLicensed = SOLNOTECProperty.property_available;
            /// <summary>
            /// This is a key of its own, separate from deviceLicensed, which reuses the shared
            /// available key.
            /// </summary>
            public const string deviceOnline = "IsOnline";
            public const string lockState = "LockState";
            public const string lockEvent = "LockEvent";
            public const string lockEventSupport = "SupportedLockEvents";
            public const string autoLockEnabled = "AutoLockEnabled";
            /// <summary>
            /// Auto-lock delay, wrong PIN limit and volume each keep their value under one key and
            /// their allowed range under a separate Range key.
            /// </summary>
            public const string autoLockDelay = "AutoLockDelay";
            public const string autoLockDelayRange = "AutoLockDelayRange";
            public const string privacyMode = "PrivacyMode";
            public const string wrongPinCodeLock = "WrongPinCodeLock";
            public const string wrongPinCodeLimit = "WrongPinCodeLimit";
            public const string wrongPinCodeLimitRange = "WrongPinCodeLimitRange";
            public const string volume = "Volume";
            public const string volumeRange = "VolumeRange";
            /// <summary>
            /// The entry user management keys cover the PIN length range, the user limit, the
            /// supported access types and the user list.
            /// </summary>
            public const string entryUserManagementPincodeLengthRange = "EntryUserManagementPinCodeLengthRange";
            public const string entryUserManagementMaxUsers = "EntryUserManagementMaxUsers";
            public const string entryUserManagementAccessTypeSupport = "EntryUserManagementSupportedAccessTypes";
            public const string entryUserManagementUsers = "EntryUserManagementUsers";
        }

        /// <summary>Action names.</summary>
        public static class Actions
        {
            /// <summary>
            /// Locking and unlocking are two separate actions rather than one action with a
            /// parameter.
            /// </summary>
            public const string setLock = "Lock";
            public const string setUnlock = "Unlock";
            public const string setAutoLock = "SetAutoLockEnabled";
            public const string setAutoLockDelay = "SetAutoLockDelay";
            public const string setPrivacyMode = "SetPrivacyMode";
            public const string setWrongPinCodeLimit = "SetWrongPinCodeLimit";
            public const string setVolume = "SetVolume";
            public const string entryUserManagementAddUser = "EntryUserManagementAddUser";
            public const string entryUserManagementRemoveUser = "EntryUserManagementRemoveUser";
            public const string entryUserManagementModifyUser = "EntryUserManagementModifyUser";
        }

        /// <summary>Action parameter names.</summary>
        public static class Parameters
        {
            /// <summary>
            /// The same "enabled" string also names the add-user enabled parameter at
            /// entryUserManagementAddUserEnabled. The two do not clash because they belong to
            /// different actions.
            /// </summary>
            public const string autoLockEnabledValue = "enabled";
            public const string autoLockDelayValue = "delay";
            public const string privacyModeOn = "on";
            public const string wrongPinCodeLimitValue = "limit";
            public const string volumeValue = "volume";
            /// <summary>
            /// Adding a user takes userName, pin, schedule and enabled, while removing a user takes
            /// only userId.
            /// </summary>
            public const string entryUserManagementAddUserUserName = "userName";
            public const string entryUserManagementAddUserPin = "pin";
            public const string entryUserManagementAddUserSchedule = "schedule";
            public const string entryUserManagementAddUserEnabled = "enabled";
            public const string entryUserManagementRemoveUserUserId = "userId";
        }

        /// <summary>Event names.</summary>
        public static class Events
        {
            /// <summary>
            /// The key is the quoted string, which differs from the member name, and code refers to
            /// the member.
            /// </summary>
            public const string rindingEvent = "DoorbellEvent";
            public const string overrideEvent = "OverrideEvent";
        }
    }
}
