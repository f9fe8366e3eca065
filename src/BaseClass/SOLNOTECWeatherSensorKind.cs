/*
 * Weather sensor kinds, from temperature at 0 through airQuality at 3.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECWeatherSensorKind
    {
        temperature = 0,
        soilMoisture,
        leak,
        airQuality
    }
}
