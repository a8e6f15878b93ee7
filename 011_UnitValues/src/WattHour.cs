/*
 * Energy value created in watt-hours, the same unit as EnergyZero and EnergyNaN.
 */
namespace UnitValues
{
    public class WattHour : EnergyValue
    {
        public WattHour(double value) : base(value, EnergyUnit.WattHour)
        {
        }
    }
}
