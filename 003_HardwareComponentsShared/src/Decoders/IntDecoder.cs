/*
 * Decodes signed two's-complement integers of 16, 32 or 64 bits from Modbus register words and
 * returns them as double. Int16Decoder, Int32Decoder and Int64Decoder bind IntDecoderEngine to 1,
 * 2 or 4 words, while ElectricMeterValueDecoder handles endianness, scaling and the length check
 * around the engine.
 */
using System;
using System.Collections.Generic;
using HardwareComponentsShared.Interfaces.Decoders;

namespace HardwareComponentsShared.Decoders
{
    /// <inheritdoc />
    public sealed class IntDecoderEngine : IValueDecoderEngine
    {
        /// <inheritdoc />
        public List<int> SupportedRegisterSizes { get; } = new() { 1, 2, 4 };

        /// <inheritdoc />
        public double Decode(ushort[] registerValues)
        {
            // After ToByteArray the first word is the most significant; for example, the words
            // [0xFFFF, 0xFFFE] become the bytes FE FF FF FF, which read as Int32 -2.
            var data = DecoderHelper.ToByteArray(registerValues);
            switch (data.Length)
            {
                case 2:
                    return BitConverter.ToInt16(data, 0);
                case 4:
                    return BitConverter.ToInt32(data, 0);
                case 8:
                    // An Int64 whose magnitude exceeds 2^53 loses precision when widened to
                    // double.
                    return BitConverter.ToInt64(data, 0);
                default:
                    throw new InvalidOperationException($"Register size {registerValues.Length} not supported");
            }
        }
    }

    /// <summary>
    /// Int16 value
    /// </summary>
    public sealed class Int16Decoder : ElectricMeterValueDecoder
    {
        public Int16Decoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new IntDecoderEngine(), endianness, scalingFactor, 1)
        {
        }
    }

    /// <summary>
    /// Int32 value
    /// </summary>
    public sealed class Int32Decoder : ElectricMeterValueDecoder
    {
        public Int32Decoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new IntDecoderEngine(), endianness, scalingFactor, 2)
        {
        }
    }

    /// <summary>
    /// Int64 value
    /// </summary>
    public sealed class Int64Decoder : ElectricMeterValueDecoder
    {
        public Int64Decoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new IntDecoderEngine(), endianness, scalingFactor, 4)
        {
        }
    }
}
