namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointMennekesAmtronCompact : LayoutNotAvailableDevice
    {
        public ChargePointMennekesAmtronCompact(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
