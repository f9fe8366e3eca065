namespace SOLNOTEC.SDK
{
    /// <summary>
    /// What a driver, extension or device model shows and asks for: prompt* puts a prompt on the configuration step,
    /// def* is its default, has*/is*/use* are the settings in force, icon*/text*/ui* name the UI's icons, texts and indicators.
    /// </summary>
    public class CPLLCSDKDeviceSettings
    {
        // kind of driver
        public bool isDevice;
        public bool isExtension;
        public bool isTesting;
        public bool isServer;
        public bool isTcp;
        public bool isSerial;
        public bool hasLogin;
        /// <summary>
        /// String fields start as string.Empty, not null, so they can be compared or concatenated
        /// without a null check.
        /// </summary>
        public string defHost = string.Empty;
        public int defPort;
        public string defUsername = string.Empty;
        public string defPassword = string.Empty;

        // prompts on the configuration step
        public bool promptFields;
        public bool promptIcons;
        public bool promptScreen;
        public bool promptClick;
        public bool promptFeedback;
        public bool promptTileOnly;
        public bool promptAuto;
        public bool promptAutoSeconds;
        public bool promptPin;
        public bool promptPolling;
        public bool promptStop;
        public bool promptShadeStop;
        public bool promptShadeTime;
        public bool promptTransition;
        public bool promptDrapeType;
        public bool promptListName;

        // their defaults
        public bool defHome;
        public bool defRoom;
        public bool defClick;
        public bool defFeedback;
        public bool defTileOnly;
        public bool defStop;
        public bool defPolling;
        public string defAuto = string.Empty;
        public string defDrapeType = string.Empty;
        public string defPin = string.Empty;

        // settings in force
        public bool hasUi = true;
        public bool hasHome;
        public bool hasRoom;
        public bool hasClick;
        public bool hasTileOnly;
        public bool hasAuto;
        public bool hasAutoSeconds;
        public bool hasPin;
        public bool hasActions;
        public bool hasEvents;
        public bool hasOpen;
        public bool hasClose;
        public bool hasMultiState;
        public bool hasFeedbackActions;
        public bool hasEnableDisable;
        public bool isHome;
        public bool isRoom;
        public bool isClick;
        public bool isTileOnly;
        public bool inOverview;
        public bool eventItem;
        public bool useOnlyFeedback;
        public bool useSaveState;
        public bool forceFeedback;
        public bool forceStop;
        public bool forcePin;
        public bool eatClick;
        /// <summary>
        /// Starts at 1 rather than 0, so a reader that never sets it still gets a count of one.
        /// </summary>
        public long max = 1;
        public long units;
        public long pinExpire;
        public string listName = string.Empty;
        public string tempScale = string.Empty;
        public string statusDetail = string.Empty;

        // UI: cover type, title, icons, texts and indicators
        public string coverType = string.Empty;
        public string uiTitle = string.Empty;
        public string iconOpen = string.Empty;
        public string iconClose = string.Empty;
        public string iconStop = string.Empty;
        public string textOpen = string.Empty;
        public string textClose = string.Empty;
        public string textStop = string.Empty;
        public string ui = string.Empty;
        public string uiOpen = string.Empty;
        public string uiClose = string.Empty;
        public string uiStop = string.Empty;
        public string uiOpening = string.Empty;
        public string uiClosing = string.Empty;
        public string uiOpenFeedback = string.Empty;
        public string uiCloseFeedback = string.Empty;
        public string uiStopFeedback = string.Empty;
        public string uiAutoSeconds = string.Empty;
        public string uiAutoMinutes = string.Empty;

        // UI: a device's state on its tile and status line (iconClosed while the control is disabled)
        public string iconReady = "Ready";
        public string iconRunning = "Running";
        public string iconExercising = "Exercising";
        public string iconWarning = "Warning";
        public string iconStopped = "Stopped";
        public string iconOffline = "Offline";
        public string iconUnknown = "Unknown";
        public string iconUtilityLost = "Utility Lost";
        /// <summary>
        /// Unlike the other state texts this one ends in a space, so text joined after it stays
        /// separated.
        /// </summary>
        public string iconFaultCode = "Fault ";
        public string iconClosed = "Disabled";

        /// <summary>Celsius as the temperature scale setting says (°C or °F), else as the device reports.</summary>
        public bool isCelsius(bool device)
        {
            // Only the exact strings "°C" and "°F" override the device. Anything else, including
            // empty or "C" without the degree sign, returns the device's own answer:
            // isCelsius(true) with tempScale "F" gives true.
            if (tempScale == "°C") return true;
            if (tempScale == "°F") return false;
            return device;
        }
    }
}
