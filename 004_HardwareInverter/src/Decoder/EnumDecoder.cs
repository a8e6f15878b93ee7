/*
 * Decodes a single register into an enum through a value mapping. The base decoder does the raw
 * read and the mapping chooses the result.
 */
using System;
using HardwareInverter.DataTypes;
using HardwareInverter.Interfaces;

namespace HardwareInverter.Decoder
{
    /// <summary>
    /// Enum decoder.
    /// </summary>
    public class EnumDecoder<TKey, TValue> : RegisterValueDecoder where TValue : struct
    {
        private readonly IValueMapping<TKey, TValue> _valueMapping;

        public EnumDecoder(IValueMapping<TKey, TValue> valueMapping, ushort[] invalidRegisterValue) 
            : base(invalidRegisterValue)
        {
            _valueMapping = valueMapping;
        }

        /// <summary>
        /// Reads the register as TKey and returns the TValue that the mapping assigns to it.
        /// </summary>
        public override bool TryParseValue<T>(ushort[]? registerValues, out T? retValue, TypeCode typeCode = TypeCode.Empty) where T : default
        {
            retValue = default;
            // The base reads one UInt16, and Enum.ToObject turns that number into the TKey member
            // with the same value (raw 3 becomes the member whose value is 3). TKey must be an
            // enum type, because Enum.ToObject throws otherwise and nothing here catches it. The
            // mapped result must already be a T, or false is returned with retValue at default.
            if (!base.TryParseValue(registerValues, out ushort rawValue, TypeCode.UInt16)
                || _valueMapping.GetAssignedValue((TKey)Enum.ToObject(typeof(TKey), rawValue)) is not T value)
            {
                return false;
            }

            retValue = value;
            return true;
        }
    }
}
