namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// ABB EVLunic Pro S / Pro M over Modbus TCP. No ABB Modbus document is known; the stations need the
    /// same firmware lines as the KeContact P30 c-series (3.10.16) and x-series (1.11) for Modbus TCP, so
    /// they are taken as KeContact P30 stations and use its programmer's guide layout (unit id 255,
    /// 32-bit values high word first).
    /// </summary>
    public class ChargePointABB : ChargePointKeba
    {
        public ChargePointABB(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
