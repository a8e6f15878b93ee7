/*
 * Decodes a two-word value in which the high byte of the first word is a signed power-of-ten
 * exponent and the remaining 24 bits are the mantissa. IskraDecoder always passes
 * Endianness.Little, so the words reach the engine in their received order.
 */
using System;
using System.Collections.Generic;
using HardwareComponentsShared.Interfaces.Decoders;

namespace HardwareComponentsShared.Decoders
{
    /// <inheritdoc />
    public sealed class IskraT5DecoderEngine : IValueDecoderEngine
    {
        /// <inheritdoc />
        public List<int> SupportedRegisterSizes { get; } = new() { 2 };

        /// <inheritdoc />
        public double Decode(ushort[] registerValue)
        {
            // For example, [0xFE00, 0x04D2] gives exponent -2 and mantissa 1234, so the result is
            // 12.34.
            var factor = (sbyte)(registerValue[0] >> 8);
            var value = ((registerValue[0] & 0xFF) << 16) | registerValue[1];
            return value * Math.Pow(10, factor);
        }
    }

    public sealed class IskraDecoder : ElectricMeterValueDecoder
    {
        public IskraDecoder(uint slot, string description, double scalingFactor)
            : base(slot, description, new IskraT5DecoderEngine(), Endianness.Little, scalingFactor, 2)
        {
        }
    }
}
