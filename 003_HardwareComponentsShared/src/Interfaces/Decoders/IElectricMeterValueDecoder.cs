namespace HardwareComponentsShared.Interfaces.Decoders
{
    /// <summary>
    /// Converts raw Modbus words into one scaled meter value.
    /// </summary>
    public interface IElectricMeterValueDecoder
    {
        /// <summary>
        /// Modbus register size in word (16bit)
        /// </summary>
        ushort RegisterSize { get; }

        /// <summary>
        /// Decode the register values into real energy meter value
        /// </summary>
        /// <param name="registerValues">Modbus register</param>
        /// <returns>Converted value</returns>
        double ParseValue(ushort[] registerValues);
    }
}
