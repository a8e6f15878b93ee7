using System;
using System.Collections.Generic;

namespace HardwareComponentsShared.Interfaces.Decoders
{
    /// <summary>
    /// How to deal with 16 Bit chunks of registers
    /// </summary>
    public interface IValueDecoderEngine
    {
        /// <summary>
        /// Which sizes of registers does the decoder handle
        /// </summary>
        List<int> SupportedRegisterSizes { get; }
        
        /// <summary>
        /// Convert the 16bit registers into real energy meter value
        /// </summary>
        /// <param name="registerValues">Single modbus register (length=1) or multiple modbus registers (length=2)</param>
        /// <returns>Energy meter value</returns>
        double Decode(ushort[] registerValues);
    }
}
