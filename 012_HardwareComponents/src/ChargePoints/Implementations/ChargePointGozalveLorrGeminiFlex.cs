namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointGozalveLorrGeminiFlex : LayoutNotAvailableDevice
    {
        public ChargePointGozalveLorrGeminiFlex(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
