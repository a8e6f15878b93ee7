/*
 * Declares a separate exception type with no fields of its own, so callers can catch this case by
 * type.
 */
using System;
using System.Runtime.Serialization;

namespace HardwareComponentsShared.Exceptions;

[Serializable]
public class ComponentNotReachableException : Exception
{
    public ComponentNotReachableException()
    {
    }

    public ComponentNotReachableException(string? message) : base(message)
    {
    }

    public ComponentNotReachableException(string? message, Exception? innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Restores the message and inner exception from formatter serialization data, which the
    /// [Serializable] attribute above permits.
    /// </summary>
    protected ComponentNotReachableException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
