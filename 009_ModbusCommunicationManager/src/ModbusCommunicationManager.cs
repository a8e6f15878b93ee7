/*
 * Creates NModbus masters wrapped in SecureModbusMaster, each from a delegate that opens the
 * connection and builds the master. IP masters are built anew for each call. Serial masters are
 * cached under a name made from the bus type and settings, looked up under a lock, and disposed
 * together by Dispose.
 */
using ModbusCommunicationManager.Helper;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;

using NModbus;

namespace ModbusCommunicationManager;

/// <summary>
/// Hands out Modbus masters: a new one for each IP connection, owned by the caller, and one shared
/// master per serial bus configuration, owned and disposed by this manager. Only serial masters
/// re-create themselves after repeated timeouts.
/// </summary>
public class ModbusCommunicationManager : IModbusCommunicationManager
{
    /// <summary>
    /// Used as the connect, read and write timeout of each IP adapter.
    /// </summary>
    private static readonly TimeSpan IpCommunicationTimeout = TimeSpan.FromSeconds(1);

    private readonly SerialPortCreator _serialPortCreator;
    private readonly TcpClientCreator _tcpClientCreator;
    private readonly ModbusFactory _factory = new();
    private readonly Dictionary<string, ISecureModbusMaster> _serialMasters = new();

    public ModbusCommunicationManager(SerialPortCreator serialPortCreator, TcpClientCreator tcpClientCreator)
    {
        _serialPortCreator = serialPortCreator;
        _tcpClientCreator = tcpClientCreator;
    }

    public ISecureModbusMaster CreateModbusIP(ModbusIpSettings modbusIpSettings) =>
        new SecureModbusMaster(modbusIpSettings.ModbusEndPoint.ToString(), () =>
        {
            // The adapter is disposed unless the master takes it over.
            using var client = new ReleaseAble<ITcpClientAdapter>(
                _tcpClientCreator(modbusIpSettings.ModbusEndPoint.AddressFamily, IpCommunicationTimeout));
            client.Obj!.Connect(modbusIpSettings);
            // NoDelay sends each Modbus frame at once instead of waiting to merge small packets.
            client.Obj.NoDelay = true;
            return WithSlaveBusyRetries(_factory.CreateIpMaster(client.Release()), modbusIpSettings.SlaveBusyRetryCount);
        });

    public ISecureModbusMaster GetModbusRtu(ModbusSerialSettings serialSettings) =>
        GetSerialMaster(ModbusType.RTU, serialSettings);

    public ISecureModbusMaster GetModbusAscii(ModbusSerialSettings serialSettings) =>
        GetSerialMaster(ModbusType.ASCII, serialSettings);

    private ISecureModbusMaster GetSerialMaster(ModbusType type, ModbusSerialSettings serialSettings)
    {
        // Masters are shared by this name: equal type and settings text give the same master,
        // while RTU and ASCII on the same settings get separate ones.
        string name = $"{type} {serialSettings}";
        // The lock makes concurrent callers asking for the same name get one master rather than
        // two.
        lock (_serialMasters)
        {
            if (!_serialMasters.TryGetValue(name, out ISecureModbusMaster? master))
            {
                master = new SecureModbusMaster(name, () =>
                {
                    using var port = new ReleaseAble<ISerialPortAdapter>(_serialPortCreator(serialSettings));
                    port.Obj!.Open();
                    IModbusMaster created = type == ModbusType.RTU
                        ? _factory.CreateRtuMaster(port.Release())
                        : _factory.CreateAsciiMaster(port.Release());
                    return WithSlaveBusyRetries(created, serialSettings.SlaveBusyRetryCount);
                }, true);
                _serialMasters[name] = master;
            }

            return master;
        }
    }

    private static IModbusMaster WithSlaveBusyRetries(IModbusMaster master, bool slaveBusyRetryCount)
    {
        // The setting is applied to the master's transport before the master is handed out.
        master.Transport.SlaveBusyUsesRetryCount = slaveBusyRetryCount;
        return master;
    }

    /// <summary>
    /// Only cached serial masters are disposed; IP masters stay with their callers. After Clear, a
    /// later serial request builds a new master.
    /// </summary>
    public void Dispose()
    {
        lock (_serialMasters)
        {
            foreach (ISecureModbusMaster master in _serialMasters.Values)
                master.Dispose();
            _serialMasters.Clear();
        }
    }
}
