/*
 * Pairs one cover device with a cover device model and passes the extension's lifecycle on to it.
 * The constructor sets the settings and the UX category, then creates the model and sets up its
 * attributes and properties. Link, the license callbacks and updates are forwarded to the model.
 * Actions, events and initialization are set up later, in ApplyConfigurationItems.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Attributes;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// A door, gate or garage door paired through the cover model: open and close, the open/closed state, the entry
    /// error and the open/close events.
    /// </summary>
    public class CPLLCSDKPairedEntry : CPLLCSDKPlatformExtension
    {
        private readonly CPLLCSDKDeviceCover cover;

        public CPLLCSDKPairedEntry(CPLLCSDKPlatform owner, SOLNOTECCoverDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            Base = this;
            Entity = this;
            // Uses ?. because cover is only assigned further down in this constructor.
            disposeWrapper = () => cover?.Dispose();
            isTesting = testing;
            Settings.isTesting = testing;
            Settings.isDevice = true;
            Settings.hasEvents = true;
            // Shade and curtain categories become Shade; every other category becomes Entry.
            UxCategory = device.Category == SOLNOTECCoverCat.shade || device.Category == SOLNOTECCoverCat.curtain ? DeviceUxCategory.Shade : DeviceUxCategory.Entry;
            cover = new CPLLCSDKDeviceCover(this, device);
            // ApplyConfigurationItems is passed as the callback, so the model's configuration is
            // applied through the override below.
            cover.establishAttributes(ApplyConfigurationItems);
            cover.establishProperties();
        }

        public override string ToString() { return "[CPLLCSDKPairedEntry] " + Device.Name; }

        public override void Link()
        {
            onConsole?.Invoke("[" + Device.Name + "] Link");
            _name = Device.Name;
            // The callbacks are set before cover.Link, so messages raised while linking go to this
            // extension's handlers.
            cover.onConsole = toConsole;
            cover.onException = onException;
            cover.Link();
        }

        public override void onLicenseExpired() { cover.licenseStateChanged(false); }

        public override void onIsLicensed() { cover.licenseStateChanged(true); }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke("[" + Device.Name + "] ApplyConfigurationItems(" + action + ") for " + stepId);
            // The polling step returns null at once and skips the base handling.
            if (stepId == SOLNOTECLiterals.STEP_POLLING) return null;
            base.ApplyConfigurationItems(action, stepId, values);
            // Actions, events and initialization are only set up when eDict is empty after the
            // base apply; the host is then told that the definition changed.
            if (eDict.Count == 0)
            {
                cover.establishActions();
                cover.establishEvents();
                cover.handleInitialization();
                RaiseDefinitionChangedEvent();
            }
            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            onConsole?.Invoke("[" + Device.Name + "] Update, isLicensed = " + isLicensed);
            // Update only reaches the model while licensed; onUpdate below forwards without that
            // check.
            if (isLicensed) cover.Update();
        }

        public override void onUpdate() { cover.Update(); }
    }

    /// <summary>A shade or curtain paired through the cover model; rebuilt when the native shade option changes.</summary>
    public class CPLLCSDKPairedCover : CPLLCSDKPairedEntry
    {
        public CPLLCSDKPairedCover(CPLLCSDKPlatform owner, SOLNOTECCoverDevice device, bool testing = false) : base(owner, device, testing) { }
    }
}
