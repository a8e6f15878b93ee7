/*
 * Energy value created in kilowatt-hours; AsWattHour multiplies it by 1000.
 */
namespace UnitValues
{
    public class KiloWattHour : EnergyValue
    {
        public KiloWattHour(double value) : base(value, EnergyUnit.KiloWattHour)
        {
        }
    }
}
