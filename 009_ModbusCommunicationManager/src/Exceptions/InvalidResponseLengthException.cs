namespace ModbusCommunicationManager.Exceptions;

/// <summary>
/// A reply was missing or held another number of registers than requested. Derives from Exception
/// only, so callers treat it as a read error and not as a lost connection.
/// </summary>
public class InvalidResponseLengthException : Exception
{
    public InvalidResponseLengthException(ushort expectedLength, uint? actualLength)
        : base($"Expected {expectedLength} registers, received {actualLength?.ToString() ?? "none"}.")
    {
    }
}
