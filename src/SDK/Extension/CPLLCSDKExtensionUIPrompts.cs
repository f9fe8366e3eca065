namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Base Prompts UI class representing prompt properties and events
    /// </summary>
    /// <remarks>
    /// These settings should always be the same across all UI objects in this lineage.
    /// The owner is the only unique parameter.
    /// </remarks>
    public class CPLLCSDKExtensionUIPrompts : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// Total number of unique IDs needed
        /// </summary>
        public const int totalIDs = 0;


        /// <summary>
        /// Initializes a new instance of the Prompts class
        /// </summary>
        /// <remarks>These settings should always be the same across all UI objects in this lineage. The owner is the only unique parameter.</remarks>
        /// <param name="owner">The owner of this SDK variable, used for registration and saving.</param>
        /// <param name="device">The device that owns the parameter, which is unique to the device.</param>
        /// <param name="settings">The parsed device settings.</param>
        /// <param name="id">The ID in the registry.</param>
        /// <param name="isList">Is list UI?</param>
        public CPLLCSDKExtensionUIPrompts(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id, bool isList = false)
        {
            // control
            establishConfiguration(owner);
            establishConfiguration(device);
            establishConfiguration(settings);
            // Reads back the settings established on the line above. Settings must not be null
            // here and must be set before this line.
            establishConfiguration(getSettings().coverType);

            // ui
            establishConfiguration(id);
            // Selects the branch in establishAttributes that prefixes each prompt label with the
            // item name.
            establishConfiguration(isList);
            Prefix = CPLLCSDKUIX.tpPromptsPrefix;
        }


        /// <summary>
        /// Prompt click toggle property name.
        /// </summary>
        private string clickId()
            => string.Format("{0}PromptC", getVar());

        /// <summary>
        /// Prompt auto toggle property name.
        /// </summary>
        private string autoId()
            => string.Format("{0}PromptT", getVar());

        /// <summary>
        /// Prompt has auto seconds property name.
        /// </summary>
        private string hasAutoSecondsId()
            => string.Format("{0}AutoOn", getVar());

        /// <summary>
        /// Prompt auto seconds property name.
        /// </summary>
        private string autoSecondsId()
            => string.Format("{0}AutoOnSec", getVar());

        /// <summary>
        /// Prompt feedback property name.
        /// </summary>
        private string feedbackId()
            => string.Format("{0}PromptFeed", getVar());

        /// <summary>
        /// Prompt IsTile only property name.
        /// </summary>
        private string tileOnlyId()
            => string.Format("{0}HasTileOnly", getVar());



        /// <summary>
        /// Dispose of any streams
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Disposing ...");
        }

        /// <summary>
        /// Establish saved attributes.
        /// </summary>
        public override void establishAttributes()
        {
            // Both branches register the same IDs under the same prompt flags and differ only in
            // labels. retrieveAttributes relies on that, so any change must be made to both.
            onConsole?.Invoke(string.Format("{0}: {1}, promptsAll {2} ...", Id, getName(), getIsList()));

            // all controls
            if (getIsList())
            {
                // click
                if (getSettings().promptClick)
                    getOwner().nd.addBoolean(clickId(), getName() + " " + CPLLCSDKUIX.txEnableClick, CPLLCSDKUIX.tdEnableClick, getSettings().defClick, true, false);

                // tile only
                if (getSettings().promptTileOnly)
                    getOwner().nd.addBoolean(tileOnlyId(), getName() + " " + CPLLCSDKUIX.txHasTileOnly, CPLLCSDKUIX.tdHasTileOnly, getSettings().defTileOnly, true, false);

                // auto
                if (getSettings().promptAuto)
                    getOwner().nd.addBoolean(autoId(), getName() + " " + CPLLCSDKUIX.txEnableTClick, CPLLCSDKUIX.tdEnableTClick, false, true, false);

                // auto seconds
                if (getSettings().promptAutoSeconds)
                    getOwner().nd.addBoolean(hasAutoSecondsId(), getName() + " " + CPLLCSDKUIX.txEnableHasAutoSeconds, CPLLCSDKUIX.tdEnableHasAutoSeconds, false, true, false);

                // slider
                if (getSettings().promptAuto)
                    getOwner().nd.addNumber(autoSecondsId(), getName() + " " + CPLLCSDKUIX.txEnableAutoSeconds, getSettings().promptAutoSeconds ? CPLLCSDKUIX.tdEnableAutoSeconds : CPLLCSDKUIX.tdEnableAutoAll, (int)getSettings().max, 1, 0, true, false);

                // feedback
                if (getSettings().promptFeedback)
                    getOwner().nd.addBoolean(feedbackId(), getName() + " " + CPLLCSDKUIX.txEnableFeedback, CPLLCSDKUIX.tdEnableFeedback, getSettings().defFeedback, true, false);
            }

            // or use the defaults
            else
            {
                // click
                if (getSettings().promptClick)
                    getOwner().nd.addBoolean(clickId(), CPLLCSDKUIX.txEnableClick, CPLLCSDKUIX.tdEnableClick, getSettings().defClick, true, false);

                // tile only
                if (getSettings().promptTileOnly)
                    getOwner().nd.addBoolean(tileOnlyId(), CPLLCSDKUIX.txHasTileOnly, CPLLCSDKUIX.tdHasTileOnly, getSettings().defTileOnly, true, false);

                // auto
                if (getSettings().promptAuto)
                    getOwner().nd.addBoolean(autoId(), CPLLCSDKUIX.txEnableTClick, CPLLCSDKUIX.tdEnableTClick, false, true, false);

                // auto seconds  
                if (getSettings().promptAutoSeconds)
                    getOwner().nd.addBoolean(hasAutoSecondsId(), CPLLCSDKUIX.txEnableHasAutoSeconds, CPLLCSDKUIX.tdEnableHasAutoSeconds, false, true, false);

                // slider
                if (getSettings().promptAuto)
                    getOwner().nd.addNumber(autoSecondsId(), CPLLCSDKUIX.txEnableAutoSeconds, getSettings().promptAutoSeconds ? CPLLCSDKUIX.tdEnableAutoSeconds : CPLLCSDKUIX.tdEnableAutoAll, (int)getSettings().max, 1, 0, true, false);

                // feedback
                if (getSettings().promptFeedback)
                    getOwner().nd.addBoolean(feedbackId(), CPLLCSDKUIX.txEnableFeedback, CPLLCSDKUIX.tdEnableFeedback, getSettings().defFeedback, true, false);
            }
        }

        /// <summary>
        /// Retrieve saved attributes.
        /// </summary>
        public override void retrieveAttributes()
        {
            // Overwrites the settings from the store. Each prompted flag takes its saved value,
            // otherwise its default. max is floored at 1, so a stored 0 becomes 1.
            onConsole?.Invoke(Id + ": " + getName() + ", Retrieve saved attributes ...");

            // prompts from user
            getSettings().hasClick = getSettings().promptClick ? getOwner().nd.getBool(clickId()) : getSettings().defClick;
            // Without the tile-only prompt the setting comes from its default, not from the store.
            getSettings().hasTileOnly = getSettings().promptTileOnly ? getOwner().nd.getBool(tileOnlyId()) : getSettings().defTileOnly;
            getSettings().hasAuto = getOwner().nd.getBool(autoId());
            // The && short-circuits: without the auto-seconds prompt this is false and the store
            // is not read.
            getSettings().hasAutoSeconds = getSettings().promptAutoSeconds && getOwner().nd.getBool(hasAutoSecondsId());

            // prompt for auto seconds
            if (getSettings().promptAuto)
                getSettings().max = System.Math.Max(1, getOwner().nd.getLong(autoSecondsId()));

            // hasFeedback
            getSettings().useOnlyFeedback = getSettings().promptFeedback ? getOwner().nd.getBool(feedbackId()) : getSettings().defFeedback;
        }

        /// <summary>
        /// Establish custom connected properties.
        /// </summary>
        public override void establishProperties()
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Establish properties ...");
        }
    }
}
