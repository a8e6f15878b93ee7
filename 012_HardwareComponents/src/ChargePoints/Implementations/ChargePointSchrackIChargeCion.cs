namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointSchrackIChargeCion : LayoutNotAvailableDevice
    {
        public ChargePointSchrackIChargeCion(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
