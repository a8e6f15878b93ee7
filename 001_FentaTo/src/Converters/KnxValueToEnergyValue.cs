/*
 * Decoders that read a raw KNX object as an integer energy count and wrap it in a WattHour or
 * KiloWattHour value.
 */
namespace FentaTo.Converters
{
    using System;
    using UnitValues;

    public abstract class KnxValueToEnergyValue
    {
        public abstract EnergyValue FromKnxValue(object value);
    }

    public class KnxValueToWattHour : KnxValueToEnergyValue
    {
        public override EnergyValue FromKnxValue(object value)
        {
            // Convert.ToInt32 maps null to 0 and throws on values outside the int range.
            return new WattHour(Convert.ToInt32(value));
        }
    }

    public class KnxValueToKiloWattHour : KnxValueToEnergyValue
    {
        public override EnergyValue FromKnxValue(object value)
        {
            return new KiloWattHour(Convert.ToInt32(value));
        }
    }
}
