namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// EWE Go Wallbox Smart Light / Wallbox Smart: taken as a ubitricity-style box on a Bender/ebee
    /// charge controller with the Ebee/Bender (OMCCI) register address set, whose registers 100-1000
    /// and EVCCID 741-746 the sheet gives from the same vendor documents as ChargePointEbee; no
    /// difference in the registers used is documented. The tie to that controller is inferred, not
    /// confirmed by an EWE Go or ubitricity document.
    /// </summary>
    public class ChargePointEweGoSmart : ChargePointEbee
    {
        public ChargePointEweGoSmart(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
