/*
 * Decodes IEEE 754 floating-point values from Modbus register words. The engine turns the words
 * into bytes through DecoderHelper.ToByteArray and picks half, single or double precision by byte
 * count. Three thin subclasses fix the register size at 1, 2 or 4 words and hand endianness,
 * scaling and length checks to ElectricMeterValueDecoder, whose constructor also checks the size
 * against SupportedRegisterSizes.
 */
using System;
using System.Collections.Generic;
using HardwareComponentsShared.Interfaces.Decoders;

namespace HardwareComponentsShared.Decoders
{
    /// <summary>
    /// https://en.wikipedia.org/wiki/IEEE_754
    /// </summary>
    public sealed class FloatingPointDecoderEngine : IValueDecoderEngine
    {
        
        /// <inheritdoc />
        public List<int> SupportedRegisterSizes { get; } = new() { 1, 2, 4 };

        /// <inheritdoc />
        public double Decode(ushort[] registerValues)
        {
            // ToByteArray reverses the word order, so registerValues[0] becomes the most
            // significant word in the byte layout BitConverter reads as little-endian.
            var data = DecoderHelper.ToByteArray(registerValues);
            // The byte count is twice the word count: 1 word gives 2 bytes (half), 2 words give 4
            // (single), 4 words give 8 (double).
            switch (data.Length)
            {
                case 2:
                    return (double)BitConverter.ToHalf(data, 0);
                case 4:
                    return BitConverter.ToSingle(data, 0);
                case 8:
                    return BitConverter.ToDouble(data, 0);
                default:
                    // Reached only for sizes other than 1, 2 and 4 when Decode is called directly,
                    // since the base constructor rejects other sizes and ParseValue checks the
                    // array length.
                    throw new InvalidOperationException($"Register size {registerValues.Length} not supported");
            }
        }
    }
    
    /// <summary>
    /// https://en.wikipedia.org/wiki/Half-precision_floating-point_format
    /// </summary>
    public sealed class Ieee754HalfFloatDecoder : ElectricMeterValueDecoder
    {
        public Ieee754HalfFloatDecoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new FloatingPointDecoderEngine(), endianness, scalingFactor, 1)
        {
        }
    }
    
    /// <summary>
    /// https://en.wikipedia.org/wiki/Single-precision_floating-point_format
    /// </summary>
    public sealed class Ieee754SingleDecoder : ElectricMeterValueDecoder
    {
        public Ieee754SingleDecoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new FloatingPointDecoderEngine(), endianness, scalingFactor, 2)
        {
        }
    }
    
    /// <summary>
    /// https://en.wikipedia.org/wiki/Double-precision_floating-point_format
    /// </summary>
    public sealed class Ieee754DoubleDecoder : ElectricMeterValueDecoder
    {
        public Ieee754DoubleDecoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new FloatingPointDecoderEngine(), endianness, scalingFactor, 4)
        {
        }
    }
}
