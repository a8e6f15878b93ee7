namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointWaltherWerke_SmartEvo : LayoutNotAvailableDevice
    {
        public ChargePointWaltherWerke_SmartEvo(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
