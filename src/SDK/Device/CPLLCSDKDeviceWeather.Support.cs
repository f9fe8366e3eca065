using System.Linq;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceWeather
    {
        /// <summary>
        /// The tile's state colour: offline when the station is unavailable, red while an alert at the configured level
        /// is active, blue while it rains, else green.
        /// </summary>
        private string getColorName()
        {
            // Checked in priority order: offline beats an alert, which beats rain. Only alerts at
            // or above the configured severity rank count.
            if (!device.isAvailable) return "offline";
            if (device.hasAlerts && device.alerts.Any(isAlertForConfiguredRank)) return "red";
            if (device.hasRain && device.isRaining) return "blue";
            return "green";
        }
    }
}
