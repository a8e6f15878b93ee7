/*
 * Holds one battery inverter's ETS settings: its type, Modbus IP endpoint and client id.
 */
namespace FentaTo.ETSConfiguration
{
    using DataTypes.Enums;
    using System.CodeDom.Compiler;
    using System.Net;

    public struct EtsBatteryInverter
    {
        public InverterType BatteryInverterType;
        public IPEndPoint InverterModbusIpEndPoint;
        public byte ModbusClientId;
    }
}
