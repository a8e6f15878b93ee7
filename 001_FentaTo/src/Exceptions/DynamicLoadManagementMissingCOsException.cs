namespace FentaTo.Exceptions;

using System;

/// <summary>
/// A communication object that dynamic load management needs is not associated with a group address.
/// </summary>
public class DynamicLoadManagementMissingCOsException : Exception
{
    public DynamicLoadManagementMissingCOsException(string message)
        : base(message)
    {
    }
}
