namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointMennekesAmtron4You300 : LayoutNotAvailableDevice
    {
        public ChargePointMennekesAmtron4You300(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
