/*
 * Temperature value constructed in degrees Celsius, the only temperature unit.
 */
namespace UnitValues
{
    public class DegCelsius : TemperatureValue
    {
        public DegCelsius(double value) : base(value, TemperatureUnit.DegCelsius)
        {
        }
    }
}
