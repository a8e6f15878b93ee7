namespace FentaTo.Exceptions;

using System;

/// <summary>
/// The solar inverter chosen as measuring point does not exist or cannot act as a meter.
/// </summary>
public class InvalidInverterMeterConfigException : Exception
{
    public InvalidInverterMeterConfigException(string message)
        : base(message)
    {
    }
}
