namespace FentaTo
{
    /// <summary>
    /// Number of device slots the gateway offers; constants, so they may size other constants.
    /// </summary>
    public static class DevicesNumberDefaults
    {
        public const uint ChargePoints = 5;
        public const uint SolarInverter = 5;
        public const uint BatteryInverter = 1;
    }
}
