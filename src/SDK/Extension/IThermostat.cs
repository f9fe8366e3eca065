using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A thermostat widget whatever its value type (long for °F, double for °C), as the HVAC widget drives it.
    /// </summary>
    public interface IThermostat
    {
        /// <summary>
        /// Callbacks the owner attaches to log and to hear about setpoint and mode changes.
        /// </summary>
        Action<string> onConsole { get; set; }
        Action<string, Exception> onException { get; set; }
        Action onHeatSetpointChanged { get; set; }
        Action onCoolSetpointChanged { get; set; }
        Action onAutoSetpointChanged { get; set; }
        Action<string> onModeChanged { get; set; }

        void Link(bool isTesting = false);
        void Dispose();
        void establishAttributes();
        void retrieveAttributes();
        void establishProperties(SOLNOTECRange heat, SOLNOTECRange cool);
        void establishActions();
        void establishEvents();
        void initializeUI();
        void updateDeviceValues();
        void updateUI(bool visible = true, bool enabled = true);
        /// <summary>
        /// The default indent of 15 matches uiButtonGroupBegin's default, so the markup lines up
        /// inside a button group.
        /// </summary>
        string createUI(int indent = 15);
        void setMode(string mode, bool trigger = true);
        string getIcon();
        string getLabel();
        /// <summary>The setpoint last set, as a double.</summary>
        double getDouble();
    }
}
