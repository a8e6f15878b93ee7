/*
 * Encoders that give a PowerValue to KNX as a double, in watts for 14.056 or kilowatts for 9.024.
 */
namespace FentaTo.Converters
{
    using UnitValues;

    public abstract class PowerValueToKnxValue
    {
        public abstract double ToKnxValue(PowerValue value);
    }

    public class PowerValueToKnx14_056 : PowerValueToKnxValue
    {
        public override double ToKnxValue(PowerValue value)
        {
            return value.AsWatt;
        }
    }

    public class PowerValueToKnx9_024 : PowerValueToKnxValue
    {
        public override double ToKnxValue(PowerValue value)
        {
            // For example, a 1500 W value is sent as 1.5.
            return value.AsKiloWatt;
        }
    }
}
