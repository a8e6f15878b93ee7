// Stand-in for the connector host: the KNX bus device that the loader CyvaBex (006) talks to over
// UDP. It binds 127.0.0.1:52162, answers Hello with HelloAgain (Running), serves the ETS
// parameters and the active COs with their DPTs from a data file, answers every request of the
// loader, prints the writes and LED calls it gets, and sends what is typed on standard input.
//
// Usage: ConnectorHost <data file>
// Data file, one entry a line ('#' starts a comment line):
//   P <n> <number>        number parameter n (decimal, or hex with 0x)
//   IP <n> <a.b.c.d>      IP parameter n
//   T <n> <text>          text parameter n (the rest of the line)
//   CO <co> <main>.<sub>  CO co is active with that DPT, e.g. CO 50 5.010
// Standard input, one command a line:
//   <co> <type> <value>   sends OnValueReceived; type is the wire type: Boolean, Byte, Word,
//                         DWord, Long, Float, String, DateTime or TimeOfDay ("HH:MM:SS D")
//   exit                  sends the Exit request; the stand-in ends on the loader's GoodBye
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: ConnectorHost <data file>");
    return 1;
}

var numbers = new Dictionary<uint, int>();
var ips = new Dictionary<uint, string>();
var texts = new Dictionary<uint, string>();
var coDpts = new Dictionary<uint, int>();
foreach (var line in File.ReadAllLines(args[0]))
{
    var f = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (f.Length < 2 || f[0].StartsWith('#'))
    {
        continue;
    }

    var n = uint.Parse(f[1]);
    var v = f.Length > 2 ? f[2] : "";
    switch (f[0])
    {
        case "P":
            numbers[n] = v.StartsWith("0x") ? unchecked((int)Convert.ToUInt32(v, 16)) : int.Parse(v);
            break;
        case "IP":
            ips[n] = v;
            break;
        case "T":
            texts[n] = v;
            break;
        case "CO":
            var dpt = v.Split('.');
            coDpts[n] = (int.Parse(dpt[0]) << 16) | int.Parse(dpt[1]);
            break;
        default:
            throw new FormatException("Unknown data file line: " + line);
    }
}

using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 52162));
IPEndPoint loader = null;
var helloSeen = new ManualResetEventSlim();
var nextId = 0;
var exitSent = false;

void Send(int msgType, JsonObject message)
{
    var bytes = Encoding.UTF8.GetBytes(msgType + message.ToJsonString());
    udp.Send(bytes, bytes.Length, loader);
}

// Standard input may be a terminal, a pipe or a fifo; when it closes, the stand-in keeps serving.
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        var f = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (f.Length == 0)
        {
            continue;
        }

        helloSeen.Wait();
        var id = "host_" + Interlocked.Increment(ref nextId);
        try
        {
            if (f[0] == "exit")
            {
                exitSent = true;
                Send(1, new JsonObject { ["Id"] = id, ["Method"] = "Exit" });
                Console.WriteLine("sent Exit");
                continue;
            }

            JsonNode value = f[1] switch
            {
                "Boolean" => f[2] == "1" || (f[2] != "0" && bool.Parse(f[2])),
                "Float" => f[2] == "NaN" ? (JsonNode)"NaN" : double.Parse(f[2], CultureInfo.InvariantCulture),
                "Byte" or "Word" or "DWord" or "Long" => long.Parse(f[2]),
                _ => f[2]
            };
            Send(1, new JsonObject
            {
                ["Id"] = id,
                ["Method"] = "OnValueReceived",
                ["ParameterList"] = new JsonArray(
                    new JsonObject { ["Type"] = "DWord", ["Value"] = uint.Parse(f[0]) },
                    new JsonObject { ["Type"] = f[1], ["Value"] = value })
            });
            Console.WriteLine($"sent OnValueReceived {id}: CO {f[0]} = {value.ToJsonString()} ({f[1]})");
        }
        catch (Exception e) when (e is FormatException or OverflowException or IndexOutOfRangeException)
        {
            Console.WriteLine($"Not understood ({e.Message}). Type <co> <type> <value>, or exit.");
        }
    }
}) { IsBackground = true }.Start();

Console.WriteLine("Connector host stand-in on 127.0.0.1:52162, waiting for the loader's Hello");
while (true)
{
    var from = new IPEndPoint(IPAddress.Any, 0);
    string text;
    JsonNode message;
    try
    {
        text = Encoding.UTF8.GetString(udp.Receive(ref from));
        message = JsonNode.Parse(text.Substring(1));
    }
    catch (Exception e) when (e is SocketException or System.Text.Json.JsonException or ArgumentOutOfRangeException)
    {
        Console.WriteLine("Unreadable datagram: " + e.Message);
        continue;
    }

    loader = from;
    switch (text[0])
    {
        case '3':
            var status = (string)message["MessageType"];
            if (status == "Hello")
            {
                Send(3, new JsonObject { ["MessageType"] = "HelloAgain", ["Port"] = 52162, ["State"] = "Running" });
                Console.WriteLine($"Hello from {from}, answered HelloAgain (Running)");
                helloSeen.Set();
            }
            else if (status == "GoodBye")
            {
                Console.WriteLine("GoodBye from the loader");
                if (exitSent)
                {
                    return 0;
                }
            }

            break;
        case '2':
            Console.WriteLine($"{message["Id"]} acknowledged");
            break;
        case '1':
            var method = (string)message["Method"];
            var parameters = message["ParameterList"] as JsonArray;
            var n = parameters?[0]?["Value"] is JsonValue first && first.TryGetValue<long>(out var number) ? number : 0;
            var key = (uint)n;
            JsonNode result = method switch
            {
                "GetNumberParameter" => numbers.GetValueOrDefault(key),
                "GetIpParameter" => ips.GetValueOrDefault(key, "0.0.0.0"),
                "GetTextParameter" => texts.GetValueOrDefault(key, ""),
                "GetCoDpt" => coDpts.GetValueOrDefault(key),
                "IsCoActive" => coDpts.ContainsKey(key),
                "WriteValue" or "SetDnsServer" => true,
                _ => null
            };
            if (method == "WriteValue")
            {
                Console.WriteLine($"WriteValue CO {n} = {parameters[1]["Value"]?.ToJsonString()} ({parameters[1]["Type"]})");
            }
            else if (method is not ("GetNumberParameter" or "GetIpParameter" or "GetTextParameter" or "GetCoDpt" or "IsCoActive"))
            {
                Console.WriteLine(parameters == null ? method : $"{method} {parameters[0]["Value"]?.ToJsonString()}");
            }

            Send(2, new JsonObject { ["Id"] = (string)message["Id"], ["Result"] = result, ["Error"] = "" });
            break;
    }
}
