/*
 * Decodes a raw KNX object into a PowerValue in the unit chosen when the converter was built.
 */
namespace FentaTo.Converters
{
    using System;
    using UnitValues;

    public abstract class KnxValueToPowerValue
    {
        public abstract PowerValue FromKnxValue(object value);
    }

    public class KnxPowerValueToPowerValue : KnxValueToPowerValue
    {
        private readonly PowerUnit _unit;

        public KnxPowerValueToPowerValue(PowerUnit unit)
        {
            _unit = unit;
        }

        public override PowerValue FromKnxValue(object value)
        {
            // For example, with KiloWatt a value of 2.5 becomes a 2.5 kW PowerValue, and null
            // becomes 0.
            return PowerValue.FromUnit(Convert.ToDouble(value), _unit);
        }
    }
}
