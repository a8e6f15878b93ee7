namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointSpelsbergWallboxSmartPro : LayoutNotAvailableDevice
    {
        public ChargePointSpelsbergWallboxSmartPro(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
