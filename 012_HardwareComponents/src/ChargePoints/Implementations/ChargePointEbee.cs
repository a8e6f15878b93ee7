namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointEbee : LayoutNotAvailableDevice
    {
        public ChargePointEbee(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
