namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointMennekes_Professional : LayoutNotAvailableDevice
    {
        public ChargePointMennekes_Professional(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
