namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// Heidelberg (Amperfied) Wallbox connect.home: the Energy Control register layout (table "Modbus
    /// Register - Heidelberg Wallbox Energy Control", 22 February 2021) carried over Modbus TCP; unit id
    /// = the charge point's Modbus client id.
    /// </summary>
    public class ChargePointHeidelbergConnectHome : ChargePointHeidelbergEnergyControl
    {
        public ChargePointHeidelbergConnectHome(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
