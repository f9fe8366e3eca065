/*
 * Adds a label, a status text and an optional status icon to a button row. The three values are
 * kept in fields and written to their properties by refresh, which setStatus and initializeUI both
 * end with. initializeUI clears the status and icon unless keepStatus is set. The status icon
 * appears in establishProperties and createUI only when Value.hasStatusIcon.
 */
namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// a <see cref="CPLLCSDKExtensionUIButton"/> on a row with a label, a status text and a status icon.
    /// </summary>
    public class CPLLCSDKExtensionUIStatusButton
    : CPLLCSDKExtensionUIButton
    {
        /// <summary>
        /// Status and icon start empty; a null button text means the button shows Value.uiText.
        /// </summary>
        private string status = string.Empty;
        private string statusIcon = string.Empty;
        private string button;

        /// <summary>
        /// initialize the instance.
        /// </summary>
        public CPLLCSDKExtensionUIStatusButton(ICPLLCOwner owner, string type, int id, CPLLCSDKUIXButton button)
        : base(owner, type, id, button)
        {
            this.Prefix = "UI/STATUS";
            // The label starts as the type until setStatus replaces it.
            this.Label = type;
        }
        /// <summary>
        /// the row label.
        /// </summary>
        public string Label { get; set; }
        /// <summary>
        /// keep the status when the UI is initialized again.
        /// </summary>
        public bool keepStatus { get; set; }
        /// <summary />
        public string prLabel => this.pr(sfLabel);
        /// <summary />
        public string prStatus => this.pr(sfSecondary);
        /// <summary />
        public string prStatusIcon => this.pr(sfStatusIcon);

        #region abstract
        /// <summary />
        public override void establishProperties()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.establishProperties {this.Value.hasStatusIcon}");
            base.establishProperties();
            this.addProperty<string>(this.prLabel);
            this.addProperty<string>(this.prStatus);
            // Only buttons with a status icon get this property, matching the icon part of
            // createUI.
            if (this.Value.hasStatusIcon)
            {
                this.addProperty<string>(this.prStatusIcon);
            }
        }
        /// <summary />
        public override string createUI(int indent = 15)
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.createUI {indent}");
            // The button label and press action are added only when Value.hasAction is set.
            return CPLLCSDKUIX.uiBeginOfLine("statusbutton", indent) + CPLLCSDKUIX.uiId(this.Id) +
                CPLLCSDKUIX.uiLabel(this.prLabel) + CPLLCSDKUIX.uiSecondaryLabel(this.prStatus) +
                (this.Value.hasStatusIcon ? CPLLCSDKUIX.uiStatusIcon(this.prStatusIcon) : string.Empty) +
                (this.Value.hasAction ? CPLLCSDKUIX.uiButtonLabel(this.prButton) + CPLLCSDKUIX.uiButtonAction(this.caPress) : string.Empty) +
                this.uiCommon() +
                CPLLCSDKUIX.uiEndofLine();
        }
        #endregion
        #region UI
        /// <summary>
        /// set label, status, status icon and button label.
        /// </summary>
        public void setStatus(string label, string status, string icon, string button)
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.setStatus {label}, {status}, {icon} | {button}");
            this.Label = label;
            // Null status and icon become "", but a null button text is kept so refresh can fall
            // back to Value.uiText.
            this.status = status ?? string.Empty;
            this.statusIcon = icon ?? string.Empty;
            this.button = button;
            this.refresh();
        }
        /// <summary>
        /// set label, status, status icon, button label, visible and enabled.
        /// </summary>
        public void updateUI(string label, string status, string icon, string button, bool visible, bool enabled)
        {
            this.setStatus(label, status, icon, button);
            // Calls the two-argument updateUI inherited from the button, after the new texts are
            // written.
            this.updateUI(visible, enabled);
        }
        /// <summary />
        public override void initializeUI()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.initializeUI {this.keepStatus}");
            // With keepStatus set, the status and icon from the last setStatus are shown again.
            if (!this.keepStatus)
            {
                this.status = string.Empty;
                this.statusIcon = string.Empty;
            }
            this.refresh();
        }
        private void refresh()
        {
            this.setProperty<string>(this.prLabel, this.Label);
            this.setProperty<string>(this.prStatus, this.status);
            this.setProperty<string>(this.prStatusIcon, this.statusIcon);
            // The button keeps Value.icon whichever text it shows.
            this.setButton(this.button ?? this.Value.uiText, this.Value.icon);
        }
        #endregion
    }
}
