// Stands in for the NModbus library (not served by the package registry): the stream contract
// that 009's serial and TCP adapters implement. Written from 009's callers.
namespace NModbus.IO;

/// <summary>
/// A byte stream to a Modbus line. Read throws TimeoutException when ReadTimeout elapses.
/// </summary>
public interface IStreamResource : IDisposable
{
    int InfiniteTimeout { get; }

    int ReadTimeout { get; set; }

    int WriteTimeout { get; set; }

    void DiscardInBuffer();

    int Read(byte[] buffer, int offset, int count);

    void Write(byte[] buffer, int offset, int count);
}
