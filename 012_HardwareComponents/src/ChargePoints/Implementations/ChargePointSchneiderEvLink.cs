namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointSchneiderEvLink : LayoutNotAvailableDevice
    {
        public ChargePointSchneiderEvLink(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
