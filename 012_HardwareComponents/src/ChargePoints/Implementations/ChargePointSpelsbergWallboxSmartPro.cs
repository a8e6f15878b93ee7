namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// Spelsberg Wallbox Smart Pro: a Bender CC612/CC613 controller with the register address set
    /// "Open Modbus Charge Control Interface (OMCCI)", as ChargePointEbee. Its firmware (5.33 and later)
    /// has the full register set of 5.22 on, which changes none of the registers ChargePointEbee uses.
    /// It switches phases only over SEMP (HTTP), not over Modbus, so the library does not offer it.
    /// </summary>
    public class ChargePointSpelsbergWallboxSmartPro : ChargePointEbee
    {
        public ChargePointSpelsbergWallboxSmartPro(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
