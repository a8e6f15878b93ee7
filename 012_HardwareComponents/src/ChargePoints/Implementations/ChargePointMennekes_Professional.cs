namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// Mennekes AMTRON Professional, AMEDIO Professional and AMTRON ChargeControl 11 (C2): the same
    /// controller ("ECU") and OMCCI register layout as ChargePointEbee, whose main source is Mennekes'
    /// own "ECU-BRx and ECU-BBx Modbus TCP Server Specification" rev. 1.07; the app's "V5.12" is the
    /// first firmware with this Modbus server, whose registers ChargePointEbee keeps to. An AMEDIO's
    /// second charge point answers on the base port + 1, configured as its own endpoint.
    /// </summary>
    public class ChargePointMennekes_Professional : ChargePointEbee
    {
        public ChargePointMennekes_Professional(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
