namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointHeidelbergConnectHome : LayoutNotAvailableDevice
    {
        public ChargePointHeidelbergConnectHome(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
