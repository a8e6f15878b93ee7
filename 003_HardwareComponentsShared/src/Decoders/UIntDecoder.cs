/*
 * Decodes unsigned integers from 1, 2 or 4 Modbus words by summing them as base-65536 digits, with
 * the first word most significant, and does not use DecoderHelper. The three subclasses pin the
 * word count and leave endianness and scaling to ElectricMeterValueDecoder.
 */
using System.Collections.Generic;
using HardwareComponentsShared.Interfaces.Decoders;

namespace HardwareComponentsShared.Decoders
{
    /// <inheritdoc />
    public sealed class UIntDecoderEngine : IValueDecoderEngine
    {
        /// <inheritdoc />
        public List<int> SupportedRegisterSizes { get; } = new() { 1, 2, 4 };

        /// <inheritdoc />
        public double Decode(ushort[] registerValues)
        {
            var count = registerValues.Length;

            var sum = 0d;
            for (var i = 0; i < count; i++)
            {
                // Each word is shifted 16 bits for every word that follows it; for example,
                // [0x0001, 0x0002] gives 65536 + 2 = 65538. The ulong cast keeps the 32- and
                // 48-bit shifts valid, which an int shift would not be.
                sum += (ulong)registerValues[i] << (16 * (count - 1 - i));
            }

            // An empty array returns 0.
            return sum;
        }
    }

    /// <summary>
    /// Unsigned Int16 value
    /// </summary>
    public sealed class UInt16Decoder : ElectricMeterValueDecoder
    {
        public UInt16Decoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new UIntDecoderEngine(), endianness, scalingFactor, 1)
        {
        }
    }

    /// <summary>
    /// Unsigned Int32 value
    /// </summary>
    public sealed class UInt32Decoder : ElectricMeterValueDecoder
    {
        public UInt32Decoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new UIntDecoderEngine(), endianness, scalingFactor, 2)
        {
        }
    }

    /// <summary>
    /// Unsigned Int64 value
    /// </summary>
    public sealed class UInt64Decoder : ElectricMeterValueDecoder
    {
        public UInt64Decoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new UIntDecoderEngine(), endianness, scalingFactor, 4)
        {
        }
    }
}
