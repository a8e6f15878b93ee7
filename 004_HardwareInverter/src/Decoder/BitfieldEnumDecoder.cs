/*
 * Holds a bitfield mapping and a fallback value of the struct type TValue, both set once in the
 * constructor. The invalid register marker is handed to the RegisterValueDecoder base.
 */
using HardwareInverter.DataTypes;
using HardwareInverter.Interfaces;

namespace HardwareInverter.Decoder
{
    /// <summary>
    /// Bitfiled enum decoder.
    /// </summary>
    public class BitfieldEnumDecoder<TKey, TValue> : RegisterValueDecoder where TValue : struct
    {
        private readonly IBitfieldMapping<TKey, TValue> _valueMapping;
        private readonly TValue _defaultValue;

        public BitfieldEnumDecoder(IBitfieldMapping<TKey, TValue> valueMapping,
            ushort[] invalidRegisterValue,
            TValue defaultValue) : base(invalidRegisterValue)
        {
            _valueMapping = valueMapping;
            _defaultValue = defaultValue;
        }
    }
}
