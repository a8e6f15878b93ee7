/*
 * Decoders that turn a raw KNX object into a CurrentValue, either from a current reading or from a
 * power reading, using a unit fixed at construction.
 */
namespace FentaTo.Converters
{
    using System;
    using UnitValues;

    public abstract class KnxValueToCurrentValue
    {
        public abstract CurrentValue FromKnxValue(object value);
    }

    public class KnxCurrentValueToCurrentValue : KnxValueToCurrentValue
    {
        private readonly CurrentUnit _unit;

        public KnxCurrentValueToCurrentValue(CurrentUnit unit)
        {
            _unit = unit;
        }

        public override CurrentValue FromKnxValue(object value)
        {
            return CurrentValue.FromUnit(Convert.ToDouble(value), _unit);
        }
    }

    public class KnxPowerValueToCurrentValue : KnxValueToCurrentValue
    {
        private readonly PowerUnit _unit;

        public KnxPowerValueToCurrentValue(PowerUnit unit)
        {
            _unit = unit;
        }

        public override CurrentValue FromKnxValue(object value)
        {
            // The reading is first built as a PowerValue in the configured unit; turning it into a
            // current is left to the CurrentValue constructor.
            return new CurrentValue(PowerValue.FromUnit(Convert.ToDouble(value), _unit));
        }
    }
}
