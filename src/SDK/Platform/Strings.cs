/*
 * Holds the sensor model's fixed texts as compile-time constants: composite format strings for its
 * log lines, fragments that wrap a device name into status messages, property keys, unit symbols,
 * and action and event ids. Because they are const, their values are copied into calling code when
 * it is compiled, so callers in another assembly keep the old text until they are rebuilt. Only NA
 * takes its value from elsewhere, from SOLNOTECProperty.property_available, so the two always
 * agree.
 */
namespace SOLNOTEC.SDK.Platform
{
    /// <summary>Texts of the sensor model: entity keys, units and log texts.</summary>
    public static class Strings
    {
        // log texts: format strings ({n} = the arguments their calls pass) and pieces around the device name
        public const string SENSOR = "CPLLCSDKDeviceSensor";
        /// <summary>
        /// ACTIONS repeats SENSOR's text as a separate literal, so changing SENSOR does not change
        /// it.
        /// </summary>
        public const string ACTIONS = "CPLLCSDKDeviceSensor actions";
        /// <summary>
        /// string.Format needs an argument for every placeholder and throws FormatException when
        /// there are fewer. For example, LINK_2 with "A", "B" and "C" gives "A: B, Link, kind C
        /// ...".
        /// </summary>
        public const string LINK_2 = "{0}: {1}, Link, kind {2} ...";
        /// <summary>
        /// ES_3 needs eight arguments, {0} to {7}. After the two leading ones, they fill
        /// temperature, humidity, light level, pressure, air quality and power meter in that order.
        /// </summary>
        public const string ES_3 = "{0}: {1}, Establish readings, temperature {2}, humidity {3}, light level {4}, pressure {5}, air quality {6}, power meter {7} ...";
        /// <summary>
        /// ES_331 also takes eight arguments. Its last six are the power-meter values in the order
        /// shown.
        /// </summary>
        public const string ES_331 = "{0}: {1}, Establish power meter, voltage {2}, amperage {3}, power {4}, energy {5}, frequency {6}, energy reset {7} ...";
        /// <summary>
        /// ENSUREACTIONS_3 and ENSUREACTIONS take the same three arguments and differ only in
        /// wording.
        /// </summary>
        public const string ENSUREACTIONS_3 = "{0}: {1}, Establish force actions, kind {2} ...";
        public const string ENSUREACTIONS = "{0}: {1}, Establish set state actions, kind {2} ...";
        public const string ACTIVATE_4 = "{0}: {1}, Force {2}, licensed {3} ...";
        /// <summary>
        /// ACTIVATE_42 has five placeholders, one more than ACTIVATE_4, because it adds the forced
        /// state.
        /// </summary>
        public const string ACTIVATE_42 = "{0}: {1}, Release force {2}, forced {3}, licensed {4} ...";
        public const string SETSTATE_4 = "{0}: {1}, Set state {2}, forced {3}, licensed {4} ...";
        public const string ESTABLISHATTRIBUTES_4 = "{0}: {1}, Establish attributes, testing {2}, model {3}, id {4}, owner {5} ...";
        /// <summary>
        /// UPDATE_6 takes seven arguments, {0} to {6}.
        /// </summary>
        public const string UPDATE_6 = "{0}: {1}, Update, kind {2}, licensed {3}, on {4}, forced {5}, available {6} ...";
        /// <summary>
        /// DEVICE_2 opens a quote that each suffix below closes. For example, DEVICE_2 + "Hall" +
        /// COULD_NOT_BE_LINKED reads "Sensor 'Hall' could not be linked".
        /// </summary>
        public const string DEVICE_2 = "Sensor '";
        public const string COULD_NOT_BE_LINKED = "' could not be linked";
        public const string COULD_NOT_BE_UPDATED = "' could not be updated";
        public const string HAS_NO_ATTRIBUTES = "' has no attributes";
        public const string HAS_NO_EXTENDED_ATTRIBUTES = "' has no extended attributes";
        public const string WILL_NOT_HAVE_ANY_EXTENDED_ACTIONS = "' will not have any extended actions";
        public const string WILL_NOT_HAVE_ANY_EXTENDED_EVENTS = "' will not have any extended events";
        public const string IS_INITIALIZED = "' is initialized";
        public const string POLLBODY = "Sensor Polling";

        // properties: available, online, the kind's active state
        public const string NA = SOLNOTECProperty.property_available;
        public const string L1950168659_50883325425 = "IsOnline";
        public const string CONTACTCLOSURE = "ContactClosure";
        public const string OCCUPANCY = "Occupancy";
        public const string WATER = "Water";
        public const string PROXIMITY = "Proximity";
        /// <summary>
        /// The property texts, not the constant names, are what gets used; SENSORACTIVETIMEOUT, for
        /// instance, holds "ActiveTimeout".
        /// </summary>
        public const string SENSORACTIVETIMEOUT = "ActiveTimeout";

        // properties: readings
        public const string ADDSENSORTEMPERATURE = "Temperature";
        public const string ADDSENSORTEMPERATURESCALE = "TemperatureScale";
        public const string ADDSENSORHUMIDITY = "Humidity";
        public const string ADDSENSORABSOLUTEHUMIDITY = "AbsoluteHumidity";
        public const string ADDSENSORLIGHTLEVEL = "LightLevel";
        public const string ADDSENSORLIGHTLEVELRANGE = "LightLevelRange";
        public const string ADDSENSORRELATIVELIGHT = "RelativeLight";
        public const string ADDSENSORLIGHTCOLORTEMPERATURE = "LightColorTemperature";
        public const string ADDSENSORLIGHTCOLORTEMPERATURERANGE = "LightColorTemperatureRange";
        public const string ADDSENSORPRESSURE = "Pressure";
        public const string ADDSENSORPRESSUREUNITS = "PressureUnits";
        public const string ADDSENSORINTERNALPHOTOSENSOR = "InternalPhotosensor";
        public const string ADDSENSOREXTERNALPHOTOSENSOR = "ExternalPhotosensor";
        public const string ADDSENSORAIRQUALITYINDEX = "AirQualityIndex";
        public const string ADDSENSORVOCINDEX = "VocIndex";
        public const string ADDSENSORCARBONDIOXIDE = "CarbonDioxide";
        public const string ADDSENSORCARBONMONOXIDE = "CarbonMonoxide";
        public const string ADDSENSORRADON = "Radon";
        public const string ADDSENSORPM10 = "Pm10";
        public const string ADDSENSORPM2P5 = "Pm2p5";
        public const string ADDSENSORAIRQUALITYALERTS = "AirQualityAlerts";
        public const string ADDSENSORAIRQUALITYACTIVEALERTS = "AirQualityActiveAlerts";
        public const string ADDSENSORPMVOLTAGE = "Voltage";
        public const string ADDSENSORPMAMPERAGE = "Amperage";
        public const string ADDSENSORPMPOWER = "Power";
        public const string ADDSENSORPMENERGY = "Energy";
        public const string ADDSENSORPMFREQUENCY = "Frequency";

        // units
        public const string PTC = "%";
        /// <summary>
        /// Units are written in plain ASCII, such as "m3" for cubic metres and "ug" for micrograms,
        /// so no non-ASCII character enters a property or log.
        /// </summary>
        public const string GRAM_SLASH_MGREATER_THAN = "g/m3";
        public const string CLX = "lx";
        public const string KELVIN = "K";
        public const string SECONDS = "s";
        public const string INDEX = "index";
        public const string BQ_SLASH_M2 = "Bq/m3";
        public const string UG_SLASH_M3 = "ug/m3";
        public const string VOLT = "V";
        public const string AMPER = "A";
        public const string WATTS = "W";
        public const string AMPER_SECOND = "As";
        public const string HERTZ = "Hz";

        // actions (RESETENERGY is also the sensor's RunAction name) and events
        public const string RESETENERGY = "ResetEnergy";
        /// <summary>
        /// The occupancy ids come in pairs: ACTIVATEOCCUPANCY with ACTIVATENOTOCCUPANCY, and
        /// SETACTIVEOCCUPANCY with SETNOTACTIVEOCCUPANCY.
        /// </summary>
        public const string ACTIVATE = "Activate";
        public const string SETACTIVE = "SetActive";
        public const string SETINACTIVE = "SetInactive";
        public const string ACTIVATEOCCUPANCY = "ActivateOccupancy";
        public const string SETACTIVEOCCUPANCY = "SetActiveOccupancy";
        public const string ACTIVATENOTOCCUPANCY = "ActivateNotOccupancy";
        public const string SETNOTACTIVEOCCUPANCY = "SetNotActiveOccupancy";
        /// <summary>
        /// SET__ and SET__A are the active and inactive id pair. READINGS__ACTIVE and
        /// READINGS__INACTIVE are their readable texts.
        /// </summary>
        public const string SET__ = "SetStateActive";
        public const string SET__A = "SetStateInactive";
        public const string READINGS__ACTIVE = "Set state: active";
        public const string READINGS__INACTIVE = "Set state: inactive";
        /// <summary>
        /// SENSORACTIVE and SENSORINACTIVE form another active/inactive pair of ids.
        /// </summary>
        public const string SENSORACTIVE = "SensorActive";
        public const string SENSORINACTIVE = "SensorInactive";
    }
}
