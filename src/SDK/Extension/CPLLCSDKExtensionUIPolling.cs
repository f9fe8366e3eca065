using System;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Represents a polling user interface extension that supports configurable polling intervals and status updates.
    /// </summary>
    /// <remarks>This class is used to control when automatic polling occurs and how frequently it is
    /// triggered. It integrates with a host control and device framework to manage polling state and invoke polling
    /// events at specified intervals. Polling can be started and stopped programmatically. Events are raised when
    /// polling is triggered, allowing consumers to respond to polling operations as needed.</remarks>
    public class CPLLCSDKExtensionUIPolling : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// Total number of unique IDs needed
        /// <para>The boolean, to enable timer or not, cq = "PollPoll"</para>
        /// <para>The integer, seconds, cq = "PollPollSecIn"</para>
        /// </summary>
        public const int totalIDs = 1;


        /// <summary>
        /// This function is invoked when polling is triggered.
        /// </summary>
        /// <remarks>The MultiSet class can use polling to force a fresh read.</remarks>
        public Action onPollingTriggered;



        /// <summary>
        /// Loaded from the saved enabled flag in retrieveAttributes. startPolling only starts the
        /// timer while this is true.
        /// </summary>
        bool bPolling;
        /// <summary>
        /// Created with the instance, so Link, startPolling and stopPolling can call poller()
        /// without a null check.
        /// </summary>
        SOLNOTEC.Support.SOLNOTECPolling iPoll = new SOLNOTEC.Support.SOLNOTECPolling();
        /// <summary>
        /// Initializes a new instance of the ExtensionPolling class.
        /// </summary>
        public CPLLCSDKExtensionUIPolling(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id)
        {
            // control
            establishConfiguration(owner);
            establishConfiguration(device);
            establishConfiguration(settings);
            // The null-conditional passes a null cover type when settings is null, instead of
            // throwing.
            establishConfiguration(settings?.coverType);

            // ui
            establishConfiguration(id);
            Prefix = CPLLCSDKUIX.tpPrefix;
        }

        /// <summary>
        /// Get the polling device.
        /// </summary>
        private SOLNOTEC.Support.SOLNOTECPolling poller()
            => iPoll;

        /// <summary>
        /// Set the polling device.
        /// </summary>
        private void setPoller(SOLNOTEC.Support.SOLNOTECPolling b)
            => iPoll = b;

        /// <summary>
        /// Get if polling is enabled or not.
        /// </summary>
        /// <remarks>Boolean property..</remarks>
        private bool pollingEnabled()
            => bPolling;

        /// <summary>
        /// Set if polling is enabled or not.
        /// </summary>
        /// <remarks>Boolean property..</remarks>
        private void setPollingEnabled(bool b)
            => bPolling = b;

        /// <summary>
        /// Computes the seconds of polling.
        /// </summary>
        /// <remarks>Integer property..</remarks>
        private string secondsId()
            => string.Format("{0}PollPollSecIn", getVar());

        /// <summary>
        /// Computes the if polling device should used.
        /// </summary>
        private string enabledId()
            => string.Format("{0}PollPoll", getVar());

        /// <summary>
        /// Dispose of any streams
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Disposing ...");

            // Releases the poller's timer. No further timeouts reach onPollingTriggered after
            // this.
            poller()?.Dispose();
        }

        /// <summary>
        /// Link the SDK control.
        /// </summary>
        public override void Link(bool isTesting = false)
        {
            onConsole?.Invoke(string.Format("{0}: {1}, Link ... {2}", Id, getName(), isTesting));

            // get the base
            base.Link(isTesting);

            // bridge polling
            poller().onException = onException;
            // Each poller timeout goes through onPollingInvoke, which reads onPollingTriggered at
            // call time. A handler assigned after Link is still reached.
            poller().onTimedout = onPollingInvoke;
        }

        /// <summary>
        /// Establish saved attributes.
        /// </summary>
        public override void establishAttributes()
        {
            onConsole?.Invoke(string.Format("{0}: {1}, Polling at {2} rate seconds (min {3}/max {4}) ...", Id, getName(), getDevice().pollingSeconds, getDevice().pollingMin, getDevice().pollingMax));

            // validate
            var minSeconds = Math.Max(1, getDevice().pollingMin);
            // The minimum is at least 1 and the maximum never falls below it. With min 0 and max 0
            // both become 1. With min 5 and max 60, a rate of 30 is kept, but 90 or 2 falls back
            // to 5 (the minimum, not the nearest bound).
            var maxSeconds = Math.Max(minSeconds, getDevice().pollingMax);

            // within range
            var seconds = getDevice().pollingSeconds < minSeconds || getDevice().pollingSeconds > maxSeconds ? minSeconds : getDevice().pollingSeconds;

            // polling device
            getOwner().nd.addBoolean(enabledId(), CPLLCSDKUIX.plDisabled, CPLLCSDKUIX.plEnabled, false, false, false);

            // polling seconds now created with the initial value
            getOwner().nd.addNumber(secondsId(), CPLLCSDKUIX.plRate, CPLLCSDKUIX.plFreq, seconds, minSeconds, maxSeconds, false, false);
        }

        /// <summary>
        /// Retrieve saved attributes.
        /// </summary>
        public override void retrieveAttributes()
        {
            // now the current value of polling
            onConsole?.Invoke(Id + ": " + getName() + ", Retrieve saved attributes ...");

            // initialize polling button
            setPollingEnabled(getOwner().nd.getBool(enabledId()));

            // polling seconds now retrieved with the current value, no longer direct on device property
            getDevice().pollingSeconds = (int)getOwner().nd.getLong(secondsId());
        }

        /// <summary>
        /// Establish custom connected properties.
        /// </summary>
        public override void establishProperties()
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Establish properties ...");
        }

        /// <summary>
        /// Start polling.
        /// </summary>
        public void startPolling()
        {
            // Stopping first means a restart with a new rate never leaves the previous timer
            // running, and a disabled flag still ends any running poll.
            onConsole?.Invoke(string.Format("{0}: {1}, Start polling, enabled {2}, seconds {3} ...", Id, getName(), pollingEnabled(), getDevice().pollingSeconds));

            // clear
            poller().Stop();

            // conditions
            if (!pollingEnabled())
                return;

            // start
            poller().Start(getDevice().pollingSeconds);
        }

        /// <summary>
        /// Stop polling.
        /// </summary>
        public void stopPolling()
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Stop polling ...");

            // stop
            poller().Stop();
        }

        /// <summary>
        /// Do any action when polling timeout occurs.
        /// </summary>
        private void onPollingInvoke()
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Polling triggered ...");

            // delegate it
            onPollingTriggered?.Invoke();
        }
    }
}
