/*
 * Tailwind platform controller that builds the settings step (client ID, client secret, polling
 * seconds), wires the handler's callbacks, and links to the service when settings are applied.
 * ApplyConfigurationItems checks and fingerprints the settings, then queues tryDiscovery on the
 * thread pool so the apply call returns quickly. tryDiscovery calls handler.Link and then either
 * finishes the link, stops on an invalid token, or retries through linkAgain. Devices found by the
 * handler arrive in onAdd, which pairs doors under _deviceLockObject, and in onDeviceUpdate.
 * lastSettings, pendingSettings, deviceDiscoveryRunning, hasInvalidToken and isDisposed are shared
 * between the configuration thread, discovery threads and handler callbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Tailwind.Platform
{
    /// <summary>
    /// Platform
    /// </summary>
    public partial class Platform : CPLLCSDKPlatform
    {
        /// <summary>
        /// Static, so one base device is shared by every Platform instance; it goes to the base
        /// constructor, and its URL is added to the settings step.
        /// </summary>
        private static SOLNOTECBaseDevice _baseDevice = new SOLNOTECBaseDevice { Name = BASE_NAMESPACE, URL = BASE_DEFAULT_URL };

        // local control
        private string lastSettings;
        /// <summary>
        /// Newest settings fingerprint queued for discovery; a discovery run whose fingerprint no
        /// longer matches drops its result, because a later apply superseded it.
        /// </summary>
        private volatile string pendingSettings;
        /// <summary>
        /// Guards deviceDiscoveryRunning, the onEnd calls and device pairing, so pairing in onAdd
        /// and the end of a discovery run cannot interleave.
        /// </summary>
        private readonly object _deviceLockObject = new object();
        private volatile bool deviceDiscoveryRunning;
        private volatile bool hasInvalidToken;
        /// <summary>
        /// Read by discovery threads and handler callbacks so they stop pairing and calling onEnd
        /// once Dispose has begun.
        /// </summary>
        private volatile bool isDisposed;
        private readonly SOLNOTECTailwind handler = new SOLNOTECTailwind();

        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources) : base(args, resources, _baseDevice, BASE_NAMESPACE, BASE_SUPERTYPE)
        {
            // Errors during setup are reported through onException rather than thrown, so a failed
            // setup still yields a constructed controller.
            try
            {
                setupFramework();
                setupHandler();
            }
            catch (Exception e)
            {
                onException(EX_AREA.CONSTRUCTOR, e);
            }
        }

        public override void Dispose()
        {
            onConsole?.Invoke(LOG.CONTROLLER_DISPOSED);
            // Set before the handler is disposed so that a discovery thread or onAdd racing with
            // disposal sees it and skips onEnd and pairing.
            isDisposed = true;
            handler.Dispose();

            base.Dispose();
        }

        protected override void handleDebug()
        {
            onConsole?.Invoke(LOG.CONTROLLER_HANDLEDEBUG);
            base.handleDebug();
            handler.setConsole(onConsole);
        }

        private void setupFramework()
        {
            onConsole?.Invoke(LOG.CONTROLLER_SETUP_FRAMEWORK);

            // io comms
            setIO(new CPLLCIO(getDriverModel(), getResources()));

            // The IO console is wired only on a server, but IO exceptions are always routed to
            // onException.
            if (Settings.isServer)
            {
                getIO().onConsole = toConsole;
            }
            getIO().onException = onException;


            getIO().addStep(CONFIG_STEP.SETTINGS);
            getIO().addLM(_baseDevice.URL);
            getIO().addString(SETTINGS_KEY.CLIENT_ID, SETTINGS_HELP.CLIENT_ID, SETTINGS_DEFAULT.CLIENT_ID, string.Empty, true);
            getIO().addString(SETTINGS_KEY.CLIENT_SECRET, SETTINGS_HELP.CLIENT_SECRET, SETTINGS_DEFAULT.CLIENT_SECRET, string.Empty, false);
            // Polling interval defaults to SOLNOTECTailwind.cPollingSeconds and is bounded to 30
            // through 3600 seconds.
            getIO().addPollingSeconds(SOLNOTECTailwind.cPollingSeconds, 30, 3600, SETTINGS_HELP.TIMER, null);
            // Link errors are attached to both credential fields so a failed link flags each of
            // them.
            getIO().errorsOn(ERRORS.LINK, SETTINGS_KEY.CLIENT_ID);
            getIO().errorsOn(ERRORS.LINK, SETTINGS_KEY.CLIENT_SECRET);
            CPLLCIO.fillIn(getIO().Args.Definition.Items);
            
            // The same controller is given to the IO object, so apply events from the
            // configuration system come back into ApplyConfigurationItems below.
            ConfigurationController = new DelegateDataDrivenConfigurationController(getIO().Args, ApplyConfigurationItems, null);
            getIO().ConfigurationController = ConfigurationController;
        }

        private void setupHandler()
        {
            onConsole?.Invoke(LOG.CONTROLLER_SETUP_HANDLER);

            handler.onException = onException;
            handler.onError = onError;
            handler.onInvalidToken = onInvalidToken;
            handler.onInvalidIP = invalidIPAddress;
            handler.onInvalidConnection = invalidIPAddress; 
            handler.onAdd = onAdd;
            handler.onUpdate = onDeviceUpdate;
            handler.setConsole(onConsole);
        }

        private void onInvalidToken ()
        {
            onConsole?.Invoke(LOG.CONTROLLER_INVALID_TOKEN);
            hasInvalidToken = true;
            invalidToken();
        }

        /// <summary>
        /// Apply Configuration Items
        /// </summary>
        /// <param name="action"></param>
        /// <param name="stepId"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format(LOG.CONTROLLER_APPLY_CONFIGURATION, BASE_NAMESPACE, action.ToString(), stepId));

            try
            {
                // The SWR step returns null at once and bypasses base processing and linking
                // entirely.
                if (stepId == CONFIG_STEP.SWR)
                {
                    return null;
                }

                base.ApplyConfigurationItems(action, stepId, values);

                // Linking goes ahead only for an Edited action, or an Added action on the SETTINGS
                // step, and only when no step errors exist; for example, Added on any other step
                // returns here.
                if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Edited &&
                    (action != DataDrivenConfigurationController.ApplyConfigurationAction.Added || stepId != CONFIG_STEP.SETTINGS) ||
                    getStepErrors().Count != 0)
                {
                    return handleApplyConfigurationItemsReturn();
                }

                string localKey = (getIO().getString(SETTINGS_KEY.CLIENT_ID) ?? String.Empty).Trim();
                string addresses = (getIO().getString(SETTINGS_KEY.CLIENT_SECRET) ?? String.Empty).Trim();
                int timerSeconds = getIO().getPollingSeconds();
                // Fingerprint of the settings, such as "abc,xyz,60"; when it equals the last one,
                // nothing relinks and no discovery is queued.
                string newSettings = string.Format("{0},{1},{2}", localKey, addresses, timerSeconds);

                if (newSettings == lastSettings)
                {
                    return handleApplyConfigurationItemsReturn();
                }

                // When checkLocalKey returns false, invalidToken is raised and lastSettings stays
                // unchanged, so applying the same values again is checked again.
                switch (checkLocalKey(localKey, addresses))
                {
                    // invalid token.
                    case false:
                        invalidToken();
                        break;
                    default:
                        {
                            // lastSettings is recorded before discovery so repeated applies with
                            // the same values do not queue duplicate runs; pendingSettings marks
                            // this run as the newest.
                            lastSettings = newSettings;
                            pendingSettings = newSettings;
                            linkDone();

                            // try not to hang the master platform
                            ThreadPool.QueueUserWorkItem( (o) => { tryDiscovery(localKey, addresses, newSettings, timerSeconds); });
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                onException(EX_AREA.APPLY_CONFIGURATION, ex);
            }

            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// Runs on a thread-pool thread and can re-enter itself through linkAgain with the same
        /// arguments until it succeeds, hits an invalid token, or is superseded or disposed.
        /// </summary>
        private void tryDiscovery(string localKey, string addresses, string newSettings, int timerSeconds)
        {
            onConsole?.Invoke(LOG.CONTROLLER_DISCOVER_BEGIN + localKey + LOG.WITH);
            try
            {
                if (isDisposed)
                {
                    return;
                }

                bool discovered = false;
                // While this flag is set, onAdd does not call onEnd per device; onEnd is called
                // once in the finally block instead.
                lock (_deviceLockObject)
                {
                    deviceDiscoveryRunning = true;
                }

                try
                {
                    // Reset before Link so that only an onInvalidToken callback raised during this
                    // attempt marks it as a token failure.
                    hasInvalidToken = false;
                    handler.pollingSeconds = timerSeconds;
                    discovered = handler.Link(localKey, addresses, 3);
                }
                finally
                {
                    // The finally block clears the flag and calls onEnd even when Link throws, so
                    // a failed attempt never leaves onAdd suppressing onEnd.
                    lock (_deviceLockObject)
                    {
                        deviceDiscoveryRunning = false;
                        if (isDisposed == false)
                        {
                            onEnd();
                        }
                    }
                }

                // A run whose settings differ from pendingSettings is stale, so its outcome must
                // not change lastSettings or the link state.
                if (isDisposed || (newSettings != pendingSettings))
                {
                    // skip it... a later change of the focus token is being actively processed.
                    return;
                }

                switch (discovered)
                {
                    case true:
                        // we are successfully authorized and have discovered devices
                        lastSettings = newSettings;
                        linkDone();
                        break;
                    default:
                        switch (hasInvalidToken)
                        {
                            // lastSettings is cleared so that reapplying the same credentials is
                            // not skipped as unchanged and tries again.
                            case true:
                                // fail out to END - no need to retry, nothing changes w/o user interface intervention
                                lastSettings = null;
                                linkDone();
                                break;
                            // Failures without a token error are retried through linkAgain, which
                            // calls tryDiscovery again with the same arguments.
                            default:
                                // discovery does not provide any indication of why it failed... so retry
                                lastSettings = null;

                                // still trying
                                linkAgain(() => {
                                    onConsole?.Invoke(LOG.CONTROLLER_DISCOVER_RESTART_INVALID_TOKEN);
                                    tryDiscovery(localKey, addresses, newSettings, timerSeconds);
                                });
                                break;
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                onException(EX_AREA.TRY_DISCOVERY, e);
            }
        }

        /// <summary>
        /// Handles adding discovered doors
        /// </summary>
        /// <param name="device">device to add</param>
        private void onAdd(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(LOG.CONTROLLER_ON_ADD_BEGIN + device.ID + " : " + device.Name);
            try
            {
                lock (_deviceLockObject)
                {
                    // Checked under the lock so that no device is paired after disposal and a
                    // device that filterPairedDevice reports true for is skipped.
                    if (isDisposed || filterPairedDevice(device))
                    {
                        return;
                    }
                    // entry point for each driver type being added
                    TailwindDoor door = device as TailwindDoor;
                    // Only TailwindDoor devices are paired; any other device type is ignored.
                    if (door == null)
                    {
                        return;
                    }
                    // create the object pairing the domain ui to the primary device
                    var wrapper = new CPLLCSDKPairedEntry(this, door, Settings.isServer) { Settings = { forceFeedback = true } };
                    establishPairedDevice(wrapper, device, wrapper.UxCategory);
                    // Devices added outside a discovery run call onEnd for each add; during a run
                    // the single onEnd in tryDiscovery covers them.
                    if (!deviceDiscoveryRunning)
                    {
                        onEnd();
                    }
                }
            }
            catch (Exception e)
            {
                onException(EX_AREA.CONTROLLER_ON_ADD, e);
            }
        }

        /// <summary>
        /// Handle updates from the controller
        /// </summary>
        /// <param name="updatedDevice"></param>
        private void onDeviceUpdate(SOLNOTECBaseDevice updatedDevice)
        {
            onConsole?.Invoke(LOG.CONTROLLER_UPDATE + updatedDevice.ID);
            try
            {
                // Send Update
                onUpdate(updatedDevice);
            }
            catch (Exception e)
            {
                onException(EX_AREA.CONTROLLER_ON_UPDATE, e);
            }
        }
    }
}
