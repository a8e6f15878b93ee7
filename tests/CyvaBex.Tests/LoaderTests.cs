/*
 * Exercises the loader end to end: errors on the CyvaBex.dll command line, the request/response
 * round trip of UdpConnection, and a full session in which the host loads the PelviVia class below
 * while a Peer plays the connector host over loopback UDP. Each message on the wire has a
 * one-digit prefix before its JSON: 1 for a request, 2 for a response carrying Result and Error,
 * and 3 for a message such as Hello, HelloAgain or GoodBye.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CyvaBex.Messages;
using IPelviViaLoaderInterfaces;

namespace CyvaBex.Tests;

/// <summary>
/// The app the loader finds in this assembly: type "&lt;file name&gt;.PelviVia", that is CyvaBex.Tests.PelviVia.
/// </summary>
public class PelviVia : IPelviViaV2
{
    /// <summary>
    /// This field is static because the host creates its own instance through the loader, and the
    /// test holds no reference to that instance.
    /// </summary>
    public static object Received;
    private IPelviViaConnector _connector;

    public void Init(IPelviViaConnector pelviViaConn)
    {
        _connector = pelviViaConn;
        _connector.SetDnsServer(IPAddress.Parse("192.0.2.53"));
    }

    public void Run() => _connector.WriteValue(51, new DateTime(2026, 1, 2, 15, 30, 5));

    public void Exit() { }

    public object GetValue(uint coId, uint reqCounter) => null;

    public void OnValueReceived(uint coId, object value, uint reqCounter) => Received = value;
}

public class LoaderTests
{
    [Theory]
    [InlineData("", "Failed to parse command line")]
    [InlineData("a.dll 127.0.0.1 x y", "Failed to parse command line")]
    [InlineData("a.dll 127.0.0.999", "Failed to parse IPAddress")]
    public void CommandLineErrorsEndWithExitCode1AndAMessage(string args, string message)
    {
        // RemoveEmptyEntries turns the empty case into no arguments at all rather than one empty
        // argument. The process runs in the test output folder so that the relative CyvaBex.dll
        // path resolves there.
        var start = new ProcessStartInfo("dotnet", ["CyvaBex.dll", .. args.Split(' ', StringSplitOptions.RemoveEmptyEntries)])
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true
        };
        using var process = Process.Start(start)!;
        // Standard output is read to its end before WaitForExit, so a full pipe cannot block the
        // child while the test waits.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(1, process.ExitCode);
        Assert.Contains(message, output);
    }

    [Fact]
    public async Task RequestAndResponseRoundTripOverUdp()
    {
        using var peer = new Peer();
        var connection = new UdpConnection(IPAddress.Loopback, peer.Port);
        Request received = null;
        connection.OnRequestReceived += request => received = request;

        var call = Task.Run(() => connection.SendAndReceive(new Request
        {
            Id = "t_1",
            Method = "IsCoActive",
            ParameterList = [new Parameter { Type = "DWord", Value = 5u }]
        }));
        Assert.StartsWith("1{\"Id\":\"t_1\",\"Method\":\"IsCoActive\"", peer.Receive());
        peer.Send("2{\"Id\":\"t_1\",\"Result\":true,\"Error\":\"\"}");
        Assert.Equal(true, (await call).Result);

        // A request that starts on the peer side is raised through OnRequestReceived rather than
        // answered by SendAndReceive, and the test polls up to 5 s for the handler to have run.
        peer.Send("1{\"Id\":\"h_2\",\"Method\":\"Exit\"}");
        Assert.True(SpinWait.SpinUntil(() => received != null, 5000));
        Assert.Equal("Exit", received.Method);

        connection.Dispose();
        Assert.Contains("\"MessageType\":\"GoodBye\"", peer.Receive());
    }

    [Fact]
    public void HandshakeValuesBothWaysAndGoodByeFromTheHost()
    {
        using var peer = new Peer();
        using var host = new CyvaBex(IPAddress.Loopback, peer.Port);
        host.Load(typeof(PelviVia).Assembly.Location);

        Assert.StartsWith("3{\"MessageType\":\"Hello\"", peer.Receive());
        peer.Send("3{\"MessageType\":\"HelloAgain\",\"State\":\"Running\"}");
        var dns = peer.Receive();
        Assert.Contains("\"Method\":\"SetDnsServer\",\"ParameterList\":[{\"Type\":\"String\",\"Value\":\"192.0.2.53\"}]", dns);
        peer.Reply(dns, "true");
        // 11 << 16 | 1 is 720896 + 1 = 720897, with main number 11 in the upper 16 bits and sub
        // number 1 in the lower 16.
        peer.Reply(peer.Receive(), (11 << 16 | 1).ToString()); // GetCoDpt 51: DPT 11.001
        var write = peer.Receive();
        Assert.Contains("{\"Type\":\"DateTime\",\"Value\":\"2026-01-02T15:30:05\"}", write);
        peer.Reply(write, "true");

        peer.Send("1{\"Id\":\"h_7\",\"Method\":\"OnValueReceived\",\"ParameterList\":[{\"Type\":\"DWord\",\"Value\":51}," +
                  "{\"Type\":\"DateTime\",\"Value\":\"2026-01-02T15:30:05\"}]}");
        Assert.StartsWith("2{\"Id\":\"h_7\"", peer.Receive());
        Assert.Equal(new DateTime(2026, 1, 2, 15, 30, 5), PelviVia.Received);

        peer.Send("3{\"MessageType\":\"GoodBye\"}");
        Assert.Contains("\"MessageType\":\"GoodBye\"", peer.Receive());
        Assert.True(SpinWait.SpinUntil(() => host.AppState == AppState.Exit, 5000));
    }

    /// <summary>
    /// The connector host's side of the link, on 127.0.0.1 and an ephemeral port.
    /// </summary>
    private sealed class Peer : IDisposable
    {
        /// <summary>
        /// Port 0 takes an ephemeral port. The 5 s ReceiveTimeout makes Receive throw rather than
        /// hang when the loader sends nothing.
        /// </summary>
        private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 5000 } };
        private IPEndPoint _loader;

        public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint)!.Port;

        public string Receive()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            var text = Encoding.UTF8.GetString(_udp.Receive(ref from));
            // Send and Reply go to the endpoint last heard from, so the peer must Receive before
            // it sends for the first time.
            _loader = from;
            return text;
        }

        public void Send(string message) => _udp.Send(Encoding.UTF8.GetBytes(message), _loader);

        /// <summary>
        /// Splitting a request such as 1{"Id":"h_2",... on quotes yields 1{, Id, :, h_2, so index 3
        /// is the Id as long as Id is the first field.
        /// </summary>
        public void Reply(string request, string result) =>
            Send("2{\"Id\":\"" + request.Split('"')[3] + "\",\"Result\":" + result + ",\"Error\":\"\"}");

        public void Dispose() => _udp.Dispose();
    }
}
