namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointABL : LayoutNotAvailableDevice
    {
        public ChargePointABL(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
