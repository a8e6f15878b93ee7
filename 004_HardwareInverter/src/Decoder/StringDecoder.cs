/*
 * Restricts RegisterValueDecoder to string results: any T other than string is logged and
 * rejected, and otherwise the base class decodes the registers.
 */
using System;

namespace HardwareInverter.Decoder
{
    public class StringDecoder : RegisterValueDecoder
    {
        public StringDecoder(ushort[] invalidRegisterValue) : base(invalidRegisterValue)
        {
        }

        public override bool TryParseValue<T>(ushort[]? registerValues, out T? retValue, TypeCode typeCode = TypeCode.Empty) where T : default
        {
            retValue = default;
            if (typeof(T) != typeof(string))
            {
                Logger.Error($"Invalid  value type {typeof(T)}.");
                return false;
            }

            // With the default TypeCode.Empty, the base class takes the String code from T and
            // uses its ASCII path, so the sentinel check and the conversion function still apply.
            if (!base.TryParseValue(registerValues, out string? stringValue, typeCode))
                return false;
            retValue = (T?)(object?)stringValue;
            return true;

        }
    }
}
