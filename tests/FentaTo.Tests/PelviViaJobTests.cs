using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HardwareComponents.ChargePoints;
using ModbusDevice;

namespace FentaTo.Tests;

/// <summary>
/// The jobs of the app, each through PelviVia as Init joins it: the connector and a Keba charge
/// point on 127.0.0.1 (the ModbusDevice stand-in with keba.image) are played by the test.
/// </summary>
public sealed class PelviViaJobTests : IDisposable
{
    private readonly RegisterImage _keba = RegisterImage.Load(Path.Combine(AppContext.BaseDirectory, "keba.image"));
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly TestConnector _connector = new();
    private readonly PelviVia _app = new();
    private uint _requestCounter;

    public PelviViaJobTests()
    {
        _listener.Start();
        _ = new ModbusServer(_keba, TextWriter.Null).ServeTcpAsync(_listener);
        _connector.Numbers[2] = 1; // one charge point; load management off, current DPT code 0 = A
        _connector.Numbers[7] = 0x00020000; // PDB 2: meter power COs are needed as well
        _connector.Numbers[27] = 4; // Keba
        _connector.Numbers[28] = 1; // KeContact P30 c-series
        _connector.Numbers[31] = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _connector.Numbers[38] = 1; // Modbus id
        _connector.Numbers[39] = 6;
        _connector.Numbers[40] = 16;
        _connector.Ips[1] = "127.0.0.1";
        foreach (uint co in new uint[] { 1, 2, 8, 9, 10, 14, 21, 22, 50, 55, 56, 60, 61 })
        {
            _connector.ActiveCos.Add(co);
        }

        _keba.Set("255 H 1000 u32:2"); // charging state: ready; the cable is plugged at station and vehicle
    }

    public void Dispose()
    {
        _app.Exit();
        _listener.Stop();
    }

    private void Start()
    {
        _app.Init(_connector);
        _app.Run();
    }

    private void Receive(uint co, object value) => _app.OnValueReceived(co, value, ++_requestCounter);

    [Fact]
    public void BadConfigurationSetsGatewayErrorAndLedCode5AndRunsWithCommunicationDisabled()
    {
        _connector.Ips[1] = "255.255.255.255";
        _connector.ActiveCos.UnionWith(new uint[] { 94, 95 });

        _app.Init(_connector);
        Assert.DoesNotContain(_connector.Written, w => w.Co == 95); // the loader drops writes until Run
        _app.Run();

        Assert.Equal(true, _connector.WaitForWrite(8, v => v is true));
        Assert.Equal("Conf Charger", _connector.WaitForWrite(9, v => v is string));
        Assert.Equal("Conf Charger", _connector.WaitForWrite(95, v => v is string));
        Assert.Contains(5, _connector.LedCodes);
        Receive(1, false);
        Thread.Sleep(500);
        Assert.DoesNotContain(_connector.Written, w => w.Co == 2);
        Assert.Empty(_connector.ReadRequests);
    }

    [Fact]
    public void ChargePointStatusReachesItsCo()
    {
        Start();

        _connector.WaitForWrite(50, v => v is (byte)ChargePointStatus.SuspendedEV);
        _keba.Set("255 H 1000 u32:3"); // charging

        _connector.WaitForWrite(50, v => v is (byte)ChargePointStatus.Charging);
        _keba.Set("255 H 1000 u32:4"); // error

        WaitFor(() => _connector.Written.Last(w => w.Co == 50).Value is (byte)4); // "Faulted" in the CO's ETS list
    }

    [Fact]
    public void KnxSetpointReachesTheChargePoint()
    {
        Start();
        _connector.WaitForWrite(50, v => v is byte);

        Receive(60, 10); // 10 A with current DPT code 0

        WaitFor(() => Register(5004) == 10000);
    }

    [Fact]
    public void DsoInterruptionReachesEveryChargePointAndIsEchoed()
    {
        Start();
        _connector.WaitForWrite(50, v => v is byte);

        Receive(1, false); // interrupted: no charging
        WaitFor(() => Register(5014) == 0);
        Receive(1, true);

        Assert.Equal(true, _connector.WaitForWrite(2, v => v is true));
    }

    [Fact]
    public void ChargingModeByteReachesTheLoadManager()
    {
        _connector.Numbers[1] = 0x20000000; // load management on, dynamic, one phase
        _connector.Numbers[15] = 32; // main fuse A
        _connector.Numbers[18] = 60; // meter heartbeat s
        _connector.Numbers[21] = unchecked((int)0xC0000000); // Power and Eco allowed
        Start();

        Receive(21, (byte)1); // Eco

        _connector.WaitForWrite(22, v => v is (byte)1);
    }

    [Fact]
    public void CosReadAtStartAreRequested()
    {
        Start();

        Assert.Equal(new uint[] { 1, 10, 14, 22, 55 }, _connector.ReadRequests.OrderBy(co => co));
    }

    private ushort Register(ushort address) => _keba.Read(255, 'H', address, 1)[0];

    private static void WaitFor(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 15000, "condition not met in time");
            Thread.Sleep(50);
        }
    }
}
