namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// MENNEKES AMTRON 4You 300 over Modbus RTU: its "Modbus RTU Specification — AMTRON 4You 300 / Compact
    /// 2.0s / Start 2.0s" (rev 2.5) gives it the Compact 2.0s register layout, line (57600 8N2), unit id
    /// (factory 50) and heartbeat, so it is that station unchanged.
    /// </summary>
    public class ChargePointMennekesAmtron4You300 : ChargePointMennekesAmtronCompact
    {
        public ChargePointMennekesAmtron4You300(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
