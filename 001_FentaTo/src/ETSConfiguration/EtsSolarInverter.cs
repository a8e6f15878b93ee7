/*
 * Holds one solar inverter's ETS settings: its type, Modbus IP endpoint, client id and a battery
 * inverter slot number.
 */
namespace FentaTo.ETSConfiguration
{
    using DataTypes.Enums;
    using System.CodeDom.Compiler;
    using System.Net;

    public struct EtsSolarInverter
    {
        public InverterType SolarInverterType;
        public IPEndPoint InverterModbusIpEndPoint;
        public byte ModbusClientId;
        public uint BatteryInverterSlot;
    }
}
