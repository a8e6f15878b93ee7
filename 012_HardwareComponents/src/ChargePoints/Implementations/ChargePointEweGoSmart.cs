namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointEweGoSmart : LayoutNotAvailableDevice
    {
        public ChargePointEweGoSmart(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
