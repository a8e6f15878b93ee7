/*
 * Celsius is the only temperature unit, so there are no conversions.
 */
namespace UnitValues
{
    public enum TemperatureUnit
    {
        DegCelsius
    }
}
