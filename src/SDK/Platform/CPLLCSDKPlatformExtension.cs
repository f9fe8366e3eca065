using System;
using System.Collections.Generic;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// The extension is both the paired device the host configures and the extension its platform
    /// drives.
    /// </summary>
    public class CPLLCSDKPlatformExtension : CPLLCSDKExtensionBase, Interfaces.IPlatformDevice, Interfaces.IPlatformExtension, IDisposable
    {
        public event sendString onExtensionConsole;
        public event sendException onExtensionException;

        /// <summary>
        /// Polling is scoped to the owning platform, not to this extension.
        /// </summary>
        public override object pollingScope => platform;

        private CPLLCSDKPlatform platform;

        protected internal Func<bool, Interfaces.IPlatformExtension> remake;
        protected Action disposeWrapper;
        private int _isDisposing;

        /// <summary>
        /// Returns the Owner.
        /// </summary>
        /// <returns></returns>
        internal CPLLCSDKPlatform getPlatform()
        {
            return platform;
        }

        /// <summary>
        /// Sets the Owner.
        /// </summary>
        /// <returns></returns>
        internal void setPlatform(CPLLCSDKPlatform owner)
        {
            platform = owner;
        }

        /// <summary>
        /// The configuration values: io.
        /// </summary>
        protected CPLLCIO _attributes => io;

        /// <summary>
        /// User Experience category.
        /// Affects assigned icon and driver user interface elements.
        /// </summary>
        public DeviceUxCategory UxCategory { get; set; }

        private bool _hasApplied;

        /// <summary>
        /// Applied
        /// </summary>
        public bool hasApplied => _hasApplied;

        /// <summary>
        /// Applied
        /// </summary>
        /// <param name="state"></param>
        internal void setApplied(bool state)
        {
            _hasApplied = state;
        }

        /// <summary>
        /// Protected constructor.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="id"></param>
        protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id) : base(owner.args, owner.resources, id)
        {
            // The owner must not be null: the base call reads owner.args outside this try, so a
            // null owner throws to the caller.
            try
            {
                // establish the platform pairing
                setPlatform(owner);

                // Console overload
                onConsole = onPlatformExtensionConsole;

                // it cannot be an extension
                Settings.isExtension = false;

                // assumes licensed and enabled
                isLicensed = true;
                isEnabled = true;
            }
            catch (Exception ex)
            {
                onException(EX_AREA.CONSTRUCTOR, ex);
            }
        }

        /// <summary>
        /// Raised when an exception occurs in the extension.
        /// </summary>
        /// <param name="area"></param>
        /// <param name="ex"></param>
        public override void onException(string area, Exception ex)
        {
            onExtensionException?.Invoke(area, ex); 
        }

        public override void Dispose()
        {
            onConsole?.Invoke(LOG.CONTROLLER_DISPOSE + ControllerId);

            // Only the first call gets past here. The log line above still runs on every call.
            if (Interlocked.Exchange(ref _isDisposing, 1) != 0)
            {
                return;
            }

            // on dispose, stop the poll
            try
            {
                // Polling stops before the wrapper is disposed. A failure in either is reported,
                // and base.Dispose still runs.
                stopPolling();
                disposeWrapper?.Invoke();
            }
            catch (Exception ex)
            {
                onException(EX_AREA.DISPOSE, ex);
            }

            base.Dispose();
        }

        /// <summary>
        /// Virtual Method to allow a wrapper's base to handle constants.
        /// </summary>
        public virtual void Update()
        {
            onUpdate();
        }

        public virtual void Link()
        {

        }

        public virtual void Trigger(string user) { }

        public virtual void updateDevice(SOLNOTECBaseDevice device) { }

        public virtual void onDebuggingStateChange(bool state)
        {
            isTesting = state;
            // The instance flag and the shared settings flag are kept in step.
            Settings.isTesting = state;
        }

        /// <summary>
        /// A disconnect only stops polling and does not dispose the extension.
        /// </summary>
        public virtual void onPlatformDisconnect()
        {
            stopPolling();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // The flag is set before the base applies the values, so it stays true even if the
            // base returns errors or throws.
            setApplied(true);
            return base.ApplyConfigurationItems(action, stepId, values);
        }

        /// <summary>
        /// Handles the state changes of the licensing system.
        /// </summary>
        /// <param name="state"></param>
        public void onLicenseStateChanged(bool state)
        {
            onConsole?.Invoke(string.Format(LOG.LICENSE_STATE_CHANGED, state));
            // The state is stored before either handler runs, so both handlers see the new value.
            isLicensed = state;

            if (!isLicensed)
            {
                onLicenseExpired();
                return;
            }

            onIsLicensed();
        }

        private void onPlatformExtensionConsole (string text)
        {
            onExtensionConsole?.Invoke(text);
        }
    }
}
