using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;

namespace HardwareComponents.ElectricMeters
{
    /// <summary>How a meter is reached: Modbus TCP, or Modbus RTU on the serial line.</summary>
    public class ModbusAccessProvider
    {
        private readonly ModbusIpSettings? _ipSettings;
        private readonly ModbusSerialSettings? _serialSettings;

        public ModbusAccessProvider(ModbusIpSettings ipSettings)
        {
            _ipSettings = ipSettings;
        }

        public ModbusAccessProvider(ModbusSerialSettings serialSettings)
        {
            _serialSettings = serialSettings;
        }

        public ISecureModbusMaster CreateMaster(IModbusCommunicationManager manager)
            => _ipSettings is not null ? manager.CreateModbusIP(_ipSettings) : manager.GetModbusRtu(_serialSettings!);

        /// <summary>Serial masters are shared per bus and stay with the manager.</summary>
        public bool OwnsMaster => _ipSettings is not null;
    }
}
