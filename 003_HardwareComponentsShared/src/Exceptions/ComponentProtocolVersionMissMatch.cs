/*
 * Declares another exception type that holds no state beyond Exception. Its four constructors only
 * forward a message, an inner exception or serialization data to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace HardwareComponentsShared.Exceptions;

public class ComponentProtocolVersionMissMatch : Exception
{
    public ComponentProtocolVersionMissMatch()
    {
    }

    public ComponentProtocolVersionMissMatch(string? message) : base(message)
    {
    }


    protected ComponentProtocolVersionMissMatch(SerializationInfo info, StreamingContext context) : base(info, context)
    {
        
    }

    public ComponentProtocolVersionMissMatch(string? message, Exception? innerException) : base(message, innerException)
    {
    }
}
