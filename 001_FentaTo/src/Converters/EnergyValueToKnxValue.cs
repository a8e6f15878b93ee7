/*
 * Encoders that write an EnergyValue as a whole-number KNX value in kWh or Wh.
 */
namespace FentaTo.Converters
{
    using System;
    using UnitValues;

    public abstract class EnergyValueToKnxValue
    {
        public abstract int ToKnxValue(EnergyValue value);
    }

    public class EnergyValueToKnx13_013 : EnergyValueToKnxValue
    {
        public override int ToKnxValue(EnergyValue value)
        {
            // Convert.ToInt32 throws OverflowException for values outside the int range, and
            // nothing here catches it.
            return Convert.ToInt32(value.AsKiloWattHour);
        }
    }

    public class EnergyValueToKnx13_010 : EnergyValueToKnxValue
    {
        public override int ToKnxValue(EnergyValue value)
        {
            return Convert.ToInt32(value.AsWattHour);
        }
    }
}
