/*
 * Strategies that turn a CurrentValue into the raw object written for one KNX DPT, with one
 * subclass per DPT and unit.
 */
namespace FentaTo.Converters
{
    using System;
    using UnitValues;

    public abstract class CurrentValueToKnxValue
    {
        public abstract object ToKnxValue(CurrentValue value);
    }

    public class CurrentValueToKnx9_021 : CurrentValueToKnxValue
    {
        public override object ToKnxValue(CurrentValue value)
        {
            return value.AsMilliAmpere;
        }
    }

    public class CurrentValueToKnx7_012 : CurrentValueToKnxValue
    {
        public override object ToKnxValue(CurrentValue value)
        {
            try
            {
                // 7.012 carries an unsigned 16-bit value. A milliampere reading outside 0 to
                // 65535, such as 70000 mA, makes Convert throw, and the method then returns null,
                // which callers must handle.
                return Convert.ToUInt16(value.AsMilliAmpere);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class CurrentValueToKnx14_019 : CurrentValueToKnxValue
    {
        public override object ToKnxValue(CurrentValue value)
        {
            return value.AsAmpere;
        }
    }
}
