namespace HardwareComponentsShared
{
    /// <summary>
    /// Types of Modbus registers
    /// </summary>
    public enum ModbusRegisterType
    {
        /// <summary>
        /// Input Registers: Function Code 0x04
        /// </summary>
        Input = 0x04,

        /// <summary>
        /// Holding Registers: Function Code 0x03
        /// </summary>
        Holding = 0x03,
    }
}
