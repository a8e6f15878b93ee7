namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// Walther-Werke SMART EVO Uno / Uno Connect: a Bender CC612/CC613 controller with the OMCCI
    /// ("Ebee") register address set, as ChargePointEbee; no difference is documented for that set.
    /// The station's "Register Address Set" must be the OMCCI/"Ebee" one, not "Walther" (with only
    /// 1100-1130), else the firmware version at 100 is not answered and the slot reports a wrong
    /// component.
    /// </summary>
    public class ChargePointWaltherWerke_SmartEvo : ChargePointEbee
    {
        public ChargePointWaltherWerke_SmartEvo(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
