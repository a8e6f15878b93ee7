using NModbus.IO;

namespace ModbusCommunicationManager.Interfaces;

/// <summary>
/// Modbus.net needs an stream resource adapter.
/// The .NET5 framework does currently not provide a nice way to handle serial connection exceptions. 
/// So a serial port must be provided by a specific serial port provider.
/// </summary>
public interface ISerialPortAdapter : IStreamResource, IDisposable
{
    /// <summary>
    /// Callers open the port explicitly and can check IsOpen before using it as a stream.
    /// </summary>
    void Open();

    bool IsOpen { get; }
}
