using System;

namespace SOLNOTEC.SDK.Device
    {
    public partial class CPLLCSDKDeviceFanModel
        {
        /// <summary>
        /// Whether a preset is the plain one, where only the speed steps apply: "None".
        /// </summary>
        private static bool isPlainPreset(string preset)
            {
            // The match ignores case, so "none" or "NONE" also counts as plain; a null preset does
            // not.
            return string.Equals(preset, CPLLCSDKDeviceFanModel.cModeNone, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
