/*
 * Decodes registers into a System.Collections.BitArray and accepts no other requested type. A
 * wrong T is logged, and any exception is caught and logged. Both end in false with retValue at
 * its default.
 */
using System;
using System.Collections;
using HardwareComponentsShared.Decoders;
using HardwareInverter.DataTypes;

namespace HardwareInverter.Decoder
{
    /// <summary>
    /// Bit Aray decoder.
    /// </summary>
    public class BitArrayDecoder : RegisterValueDecoder
    {
        public BitArrayDecoder(ushort[] invalidRegisterValue) : base(invalidRegisterValue) { }

        public override bool TryParseValue<T>(ushort[] registerValues, out T retValue, TypeCode typeCode = TypeCode.Empty)
        {
            retValue = default;
            try
            {
                if (typeof(T) == typeof(BitArray))
                {
                    // The registers are turned into bytes first. BitArray then numbers its bits
                    // from the least significant bit of the first byte upward.
                    retValue = (T)(object)new BitArray(DecoderHelper.ToByteArray(registerValues));
                    return true;
                }
                Logger.Error($"Invalid  value type {typeof(T)}.");
            }
            catch (Exception ex)
            {
                Logger.Error($"Decode value type {typeof(T)} failed: ", ex);
            }

            return false;
        }
    }
}
