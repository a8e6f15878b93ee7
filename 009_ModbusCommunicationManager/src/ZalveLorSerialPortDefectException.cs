namespace ModbusCommunicationManager;

/// <summary>
/// The serial Modbus master could not be re-created; the whole bus is affected, not one device.
/// </summary>
public class ZalveLorSerialPortDefectException : Exception
{
    public ZalveLorSerialPortDefectException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
