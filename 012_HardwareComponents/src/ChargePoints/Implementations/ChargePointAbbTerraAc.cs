namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointAbbTerraAc : LayoutNotAvailableDevice
    {
        public ChargePointAbbTerraAc(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
