/*
 * Defines a distinct exception type that carries no extra data. Each constructor only passes its
 * arguments to Exception, so catch blocks can tell this failure apart by its type.
 */
using System;
using System.Runtime.Serialization;

namespace HardwareComponentsShared.Exceptions;

[Serializable]
public class ComponentNotIdentifiableException : Exception
{
    public ComponentNotIdentifiableException()
    {
    }

    public ComponentNotIdentifiableException(string? message) : base(message)
    {
    }

    public ComponentNotIdentifiableException(string? message, Exception? innerException) : base(message, innerException)
    {
    }

    protected ComponentNotIdentifiableException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
