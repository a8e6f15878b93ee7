namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointABB : LayoutNotAvailableDevice
    {
        public ChargePointABB(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
