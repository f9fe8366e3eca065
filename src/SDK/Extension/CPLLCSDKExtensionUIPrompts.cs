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
            cfe(owner);
            cfe(device);
            cfe(settings);
            cfe(fap().coverType);

            // ui
            cfe(id);
            cfe(isList);
            Prefix = CPLLCSDKUIX.tpPromptsPrefix;
        }


        /// <summary>
        /// Prompt click toggle property name.
        /// </summary>
        private string clickId()
            => string.Format("{0}PromptC", faq());

        /// <summary>
        /// Prompt auto toggle property name.
        /// </summary>
        private string autoId()
            => string.Format("{0}PromptT", faq());

        /// <summary>
        /// Prompt has auto seconds property name.
        /// </summary>
        private string hasAutoSecondsId()
            => string.Format("{0}AutoOn", faq());

        /// <summary>
        /// Prompt auto seconds property name.
        /// </summary>
        private string autoSecondsId()
            => string.Format("{0}AutoOnSec", faq());

        /// <summary>
        /// Prompt feedback property name.
        /// </summary>
        private string feedbackId()
            => string.Format("{0}PromptFeed", faq());

        /// <summary>
        /// Prompt IsTile only property name.
        /// </summary>
        private string tileOnlyId()
            => string.Format("{0}HasTileOnly", faq());



        /// <summary>
        /// Dispose of any streams
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke(Id + ": " + far() + ", Disposing ...");
        }

        /// <summary>
        /// Establish saved attributes.
        /// </summary>
        public override void establishAttributes()
        {
            onConsole?.Invoke(string.Format("{0}: {1}, promptsAll {2} ...", Id, far(), fas()));

            // all controls
            if (fas())
            {
                // click
                if (fap().promptClick)
                    cfe().nd.addBoolean(clickId(), far() + " " + CPLLCSDKUIX.txEnableClick, CPLLCSDKUIX.tdEnableClick, fap().defClick, true, false);

                // tile only
                if (fap().promptTileOnly)
                    cfe().nd.addBoolean(tileOnlyId(), far() + " " + CPLLCSDKUIX.txHasTileOnly, CPLLCSDKUIX.tdHasTileOnly, fap().defTileOnly, true, false);

                // auto
                if (fap().promptAuto)
                    cfe().nd.addBoolean(autoId(), far() + " " + CPLLCSDKUIX.txEnableTClick, CPLLCSDKUIX.tdEnableTClick, false, true, false);

                // auto seconds
                if (fap().promptAutoSeconds)
                    cfe().nd.addBoolean(hasAutoSecondsId(), far() + " " + CPLLCSDKUIX.txEnableHasAutoSeconds, CPLLCSDKUIX.tdEnableHasAutoSeconds, false, true, false);

                // slider
                if (fap().promptAuto)
                    cfe().nd.addNumber(autoSecondsId(), far() + " " + CPLLCSDKUIX.txEnableAutoSeconds, fap().promptAutoSeconds ? CPLLCSDKUIX.tdEnableAutoSeconds : CPLLCSDKUIX.tdEnableAutoAll, (int)fap().max, 1, 0, true, false);

                // feedback
                if (fap().promptFeedback)
                    cfe().nd.addBoolean(feedbackId(), far() + " " + CPLLCSDKUIX.txEnableFeedback, CPLLCSDKUIX.tdEnableFeedback, fap().defFeedback, true, false);
            }

            // or use the defaults
            else
            {
                // click
                if (fap().promptClick)
                    cfe().nd.addBoolean(clickId(), CPLLCSDKUIX.txEnableClick, CPLLCSDKUIX.tdEnableClick, fap().defClick, true, false);

                // tile only
                if (fap().promptTileOnly)
                    cfe().nd.addBoolean(tileOnlyId(), CPLLCSDKUIX.txHasTileOnly, CPLLCSDKUIX.tdHasTileOnly, fap().defTileOnly, true, false);

                // auto
                if (fap().promptAuto)
                    cfe().nd.addBoolean(autoId(), CPLLCSDKUIX.txEnableTClick, CPLLCSDKUIX.tdEnableTClick, false, true, false);

                // auto seconds  
                if (fap().promptAutoSeconds)
                    cfe().nd.addBoolean(hasAutoSecondsId(), CPLLCSDKUIX.txEnableHasAutoSeconds, CPLLCSDKUIX.tdEnableHasAutoSeconds, false, true, false);

                // slider
                if (fap().promptAuto)
                    cfe().nd.addNumber(autoSecondsId(), CPLLCSDKUIX.txEnableAutoSeconds, fap().promptAutoSeconds ? CPLLCSDKUIX.tdEnableAutoSeconds : CPLLCSDKUIX.tdEnableAutoAll, (int)fap().max, 1, 0, true, false);

                // feedback
                if (fap().promptFeedback)
                    cfe().nd.addBoolean(feedbackId(), CPLLCSDKUIX.txEnableFeedback, CPLLCSDKUIX.tdEnableFeedback, fap().defFeedback, true, false);
            }
        }

        /// <summary>
        /// Retrieve saved attributes.
        /// </summary>
        public override void retrieveAttributes()
        {
            onConsole?.Invoke(Id + ": " + far() + ", Retrieve saved attributes ...");

            // prompts from user
            fap().hasClick = fap().promptClick ? cfe().nd.getBool(clickId()) : fap().defClick;
            fap().hasTileOnly = fap().promptTileOnly ? cfe().nd.getBool(tileOnlyId()) : fap().defTileOnly;
            fap().hasAuto = cfe().nd.getBool(autoId());
            fap().hasAutoSeconds = fap().promptAutoSeconds && cfe().nd.getBool(hasAutoSecondsId());

            // prompt for auto seconds
            if (fap().promptAuto)
                fap().max = System.Math.Max(1, cfe().nd.getLong(autoSecondsId()));

            // hasFeedback
            fap().useOnlyFeedback = fap().promptFeedback ? cfe().nd.getBool(feedbackId()) : fap().defFeedback;
        }

        /// <summary>
        /// Establish custom connected properties.
        /// </summary>
        public override void establishProperties()
        {
            onConsole?.Invoke(Id + ": " + far() + ", Establish properties ...");
        }
    }
}
