namespace HardwareComponentsShared.DataTypes
{
    /// <summary>
    /// Wraps the firmware version string as reported; the value may be null.
    /// </summary>
    public struct FirmwareVersion
    {
        public readonly string Value;

        /// <summary>
        /// A firmware version of the hardware component
        /// </summary>
        public FirmwareVersion(string value)
        {
            Value = value;
        }
    }
}
