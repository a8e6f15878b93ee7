/*
 * Serial line parameters for Modbus, defaulting to 8 data bits, even parity and one stop bit; each
 * longer constructor chains to the shorter one and then overrides the defaults it takes.
 */
using System.IO.Ports;

namespace ModbusCommunicationManager.Settings;

public class ModbusSerialSettings
{
    public ModbusSerialSettings(bool slaveBusyRetryCount, SupportedBaudrates baud)
    {
        SlaveBusyRetryCount = slaveBusyRetryCount;
        Baudrate = baud;
    }

    public ModbusSerialSettings(bool slaveBusyRetryCount, SupportedBaudrates baud, Parity parity) : this(
        slaveBusyRetryCount, baud)
    {
        Parity = parity;
    }

    public ModbusSerialSettings(bool slaveBusyRetryCount, SupportedBaudrates baud, Parity parity, int dataBits,
        StopBits stopBits) : this(slaveBusyRetryCount, baud, parity)
    {
        DataBits = dataBits;
        StopBits = stopBits;
    }

    /// <summary>
    /// Parity is get-only, so only the constructor can change it from Even.
    /// </summary>
    public Parity Parity { get; } = Parity.Even;

    public int DataBits { get; set; } = 8;

    public StopBits StopBits { get; set; } = StopBits.One;

    /// <summary>
    /// When slave acknowledge is used Slave busy error can occur
    /// Slave needs time to process commands -> master retries f.e. 3 times
    /// </summary>
    public bool SlaveBusyRetryCount { get; }

    public SupportedBaudrates Baudrate { get; }

    public override string ToString()
    {
        string parityStr = Parity switch
        {
            Parity.None => "N",
            Parity.Odd => "O",
            Parity.Even => "E",
            Parity.Mark => "M",
            Parity.Space => "S",
            _ => throw new ArgumentOutOfRangeException()
        };
        // Example: 9600 baud, 8 data bits, even parity and one stop bit give "9600 8E1", since D
        // prints the enum values as numbers.
        return $"{Baudrate:D} {DataBits}{parityStr}{StopBits:D}";
    }
}
