namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointMennekes_XtraPremium : LayoutNotAvailableDevice
    {
        public ChargePointMennekes_XtraPremium(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
