/*
 * Holds a weather device's latest readings, plus lists of forecasts, alerts and extra sensors, and
 * renders them as compact text summaries. SOLNOTECWeatherDevice extends a sensor device base
 * class, and most groups of readings are paired with a has* flag saying whether the device
 * supplies that group. Its ToString prints UNSUPPORTED for any group whose flag is false.
 * SOLNOTECWeatherForecast and SOLNOTECWeatherSensor are plain records held in the device's lists,
 * and each formats itself in the same key=value style.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECWeatherDevice : SOLNOTECSensorDevice
    {
        /// <summary>
        /// Every has* flag starts false, so a new device reports each optional group as unsupported
        /// until a caller sets the flag; the paired values are kept but not printed while the flag
        /// is false.
        /// </summary>
        public bool hasWind { get; set; } = false;
        public double windSpeed { get; set; } = 0.0;
        public double windGust { get; set; } = 0.0;
        public double windLull { get; set; } = 0.0;
        public long windDirection { get; set; } = 0;
        public bool hasRain { get; set; } = false;
        public bool isRaining { get; set; } = false;
        public double rainRate { get; set; } = 0.0;
        public double rainToday { get; set; } = 0.0;
        public bool hasUV { get; set; } = false;
        public double uv { get; set; } = 0.0;
        public bool hasSolarRadiation { get; set; } = false;
        public long solarRadiation { get; set; } = 0;
        public bool hasLightning { get; set; } = false;
        public long lightningDistance { get; set; } = 0;
        public long lightningCount { get; set; } = 0;
        public DateTime lightningTime { get; set; } = DateTime.MinValue;
        public bool hasBattery { get; set; } = false;
        public double batteryVolts { get; set; } = 0.0;
        public bool hasForecast { get; set; } = false;
        public string conditions { get; set; } = string.Empty;
        /// <summary>
        /// The lists start empty rather than null, so ToString can read forecast.Count on a freshly
        /// created device.
        /// </summary>
        public List<SOLNOTECWeatherForecast> forecast { get; set; } = new List<SOLNOTECWeatherForecast>();
        public DateTime updated { get; set; } = DateTime.MinValue;
        public bool hasAlerts { get; set; } = false;
        public List<SOLNOTECWeatherAlert> alerts { get; set; } = new List<SOLNOTECWeatherAlert>();
        public bool hasSensors { get; set; } = false;
        public List<SOLNOTECWeatherSensor> sensors { get; set; } = new List<SOLNOTECWeatherSensor>();
        public bool isStationPressure { get; set; } = false;
        public bool hasElevation { get; set; } = false;
        public double elevation { get; set; } = 0.0;

        public override string ToString()
        {
            // Only some fields are printed: lull, rain rate, UV, solar, battery, alerts and
            // sensors are left out, and forecasts appear only as a count. For example, with
            // hasWind true, speed 3, gust 5 and direction 180, the wind part reads "Wind=3 / 5,
            // Direction=180".
            return "ID=" + this.ID + ",Name=" + this.Name + "," + (this.hasTemperature ? string.Format("Temperature={0} ", this.temperature) : "Temperature=UNSUPPORTED") + ",Humidity=" + (this.hasHumidity ? string.Format("{0} ", this.humidity) : "UNSUPPORTED") + ",Wind=" + (this.hasWind ? string.Format("{0} / {1}, Direction={2}", this.windSpeed, this.windGust, this.windDirection) : "UNSUPPORTED") + ",Rain=" + (this.hasRain ? string.Format("IsRaining={0}, TotalRain={1}", this.isRaining, this.rainToday) : "UNSUPPORTED") + ",Lightning=" + string.Format("{0},Forecast={1}", this.hasLightning ? string.Format("Count={0}, Distance={1}", this.lightningCount, this.lightningDistance) : "UNSUPPORTED", this.forecast.Count);
        }
    }

    public class SOLNOTECWeatherForecast
    {
        public DateTime date { get; set; } = DateTime.MinValue;
        public string conditions { get; set; } = string.Empty;
        public string icon { get; set; } = string.Empty;
        public double high { get; set; } = 0.0;
        public double low { get; set; } = 0.0;
        public long precipChance { get; set; } = 0;

        public override string ToString()
        {
            return string.Format("Date={0}, Conditions={1}, High={2}, Low={3}, Precip={4}", date, conditions, high, low, precipChance);
        }
    }

    public class SOLNOTECWeatherSensor
    {
        public string id { get; set; } = string.Empty;
        public string name { get; set; } = string.Empty;
        public SOLNOTECWeatherSensorKind kind { get; set; }
        public bool isPresent { get; set; } = false;
        public double temperature { get; set; } = 0.0;
        /// <summary>
        /// Defaults to -1 rather than 0, and ToString prints that value unchanged.
        /// </summary>
        public long humidity { get; set; } = -1;
        public double value { get; set; } = 0.0;
        public bool isWet { get; set; } = false;

        public override string ToString()
        {
            // When isPresent is false, "(MISSING)" is appended directly after the kind with no
            // separator.
            return string.Format("ID={0}, Name={1}, Kind={2}{3}, Temperature={4}, Humidity={5}, Value={6}, IsWet={7}", id, name, kind, isPresent ? string.Empty : "(MISSING)", temperature, humidity, value, isWet);
        }
    }
}
