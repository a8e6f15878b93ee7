// Stand-in for Modbus field devices (SunSpec inverters, meters, charge points) that can't be had
// here: serves a register image over Modbus TCP on 127.0.0.1 and/or Modbus RTU or ASCII on a serial
// device.
using System.Net;
using System.Net.Sockets;
using ModbusDevice;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: ModbusDevice <image-file> [--tcp [<address>:]<port>] [--rtu <serial-device>] [--ascii <serial-device>]");
    return 1;
}

var image = RegisterImage.Load(args[0]);
var server = new ModbusServer(image, Console.Out);
for (var i = 1; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--tcp":
            // [address:]port; an address of this machine (127.0.0.0/8), 127.0.0.1 by default
            var endPoint = args[i + 1].Split(':');
            // Without an address the listener takes only loopback connections, unlike a field
            // device, which answers on its network address.
            var listener = new TcpListener(endPoint.Length == 2 ? IPAddress.Parse(endPoint[0]) : IPAddress.Loopback,
                                           int.Parse(endPoint[^1]));
            listener.Start();
            Console.WriteLine($"Modbus TCP on {listener.LocalEndpoint}");
            _ = server.ServeTcpAsync(listener);
            break;
        case "--rtu" or "--ascii":
            var device = args[i + 1];
            var ascii = args[i] == "--ascii";
            Console.WriteLine($"Modbus {(ascii ? "ASCII" : "RTU")} on {device}");
            new Thread(() => { if (ascii) server.ServeAscii(device); else server.ServeRtu(device); }) { IsBackground = true }.Start();
            break;
        default:
            Console.Error.WriteLine($"unknown option {args[i]}");
            return 1;
    }
}

// Commands: set <unit> <H|I> <addr> <value...>, show <unit> <H|I> <addr> [count], quit.
while (Console.ReadLine() is { } line)
{
    var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (parts.FirstOrDefault())
        {
            case null:
                break;
            case "set" when parts.Length == 2:
                Console.WriteLine($"set {image.Set(parts[1])} register(s)");
                break;
            case "show" when parts.Length == 2:
                var words = parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var unit = (byte)RegisterImage.ParseNumber(words[0], 0, 255);
                var type = RegisterImage.ParseType(words[1]);
                var address = (ushort)RegisterImage.ParseNumber(words[2], 0, ushort.MaxValue);
                var count = words.Length > 3 ? (int)RegisterImage.ParseNumber(words[3], 1, 125) : 1;
                var values = image.Read(unit, type, address, count);
                Console.WriteLine(values == null
                    ? $"unit {unit} {type} {address} is not in the image"
                    : string.Join(Environment.NewLine, values.Select((v, n) => $"unit {unit} {type} {address + n} = {v} (0x{v:X4})")));
                break;
            case "quit":
                return 0;
            default:
                Console.WriteLine("commands: set <unit> <H|I> <addr> <value...> | show <unit> <H|I> <addr> [count] | quit");
                break;
        }
    }
    catch (Exception e) when (e is FormatException or OverflowException or IndexOutOfRangeException)
    {
        Console.WriteLine($"error: {e.Message}");
    }
}

// Without a console (stdin closed) the device keeps serving.
Thread.Sleep(Timeout.Infinite);
return 0;
