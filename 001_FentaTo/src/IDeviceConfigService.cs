namespace FentaTo
{
    /// <summary>
    /// Slot counts the app iterates over, whatever number of devices is configured.
    /// </summary>
    public interface IDeviceConfigService
    {
        const uint CountOfChargePoints = DevicesNumberDefaults.ChargePoints;
        const uint CountOfSolarInverter = DevicesNumberDefaults.SolarInverter;
        const uint CountOfBatteryInverter = DevicesNumberDefaults.BatteryInverter;
    }
}
