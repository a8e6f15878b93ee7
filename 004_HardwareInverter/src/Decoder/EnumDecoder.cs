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
        /// <summary>
        /// Maps raw register keys to TValue values.
        /// </summary>
        private readonly IValueMapping<TKey, TValue> _valueMapping;

        public EnumDecoder(IValueMapping<TKey, TValue> valueMapping, ushort[] invalidRegisterValue) 
            : base(invalidRegisterValue)
        {
            _valueMapping = valueMapping;
        }
    }
}
