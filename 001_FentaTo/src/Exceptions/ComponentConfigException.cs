namespace FentaTo.Exceptions;

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FentaTo.DataTypes.Enums;
using FentaTo.DataTypes.Structs;

/// <summary>
/// Exception raised in case of channels/Slot ids for EnergyBoxes are invalid.
/// </summary>
[Serializable]
public class ComponentConfigException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ComponentConfigException"/> class.
    /// </summary>
    /// <param name="message">Configuration Message.</param>
    /// <param name="slotsWithConfigError">Slots/HardwareComponents for which the alerts happened.</param>
    public ComponentConfigException(string message, IList<ConfigErrorComponent> slotsWithConfigError)
        : base(SlotDictToString(slotsWithConfigError, message))
    {
        // The message is built from the given text followed by the list of components.
        SlotsWithConfigError = slotsWithConfigError;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ComponentConfigException"/> class.
    /// </summary>
    /// <param name="message">Configuration Message.</param>
    /// <param name="slotsWithConfigError">Slots/HardwareComponents for which the alerts happened.</param>
    /// <param name="innerException">Exception.</param>
    public ComponentConfigException(string message, IList<ConfigErrorComponent> slotsWithConfigError, Exception innerException)
        : base(message, innerException)
    {
        // This overload keeps the message as given, without appending the component list.
        SlotsWithConfigError = slotsWithConfigError;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ComponentConfigException"/> class.
    /// </summary>
    /// <param name="slotsWithConfigError">Slots/HardwareComponents for which the alerts happened.</param>
    public ComponentConfigException(IList<ConfigErrorComponent> slotsWithConfigError)
        : base(SlotDictToString(slotsWithConfigError))
    {
        // The message uses a default text followed by the list of components.
        SlotsWithConfigError = slotsWithConfigError;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ComponentConfigException"/> class.
    /// </summary>
    /// <param name="info">The information.</param>
    /// <param name="context">The context.</param>
    protected ComponentConfigException(
        SerializationInfo info,
        StreamingContext context)
        : base(info, context)
        => SlotsWithConfigError = (IList<ConfigErrorComponent>)info.GetValue("SlotsWithConfigError", typeof(IList<ConfigErrorComponent>));

    /// <summary>
    /// Gets the dictionary with slot (HardwareComponent channel) as key and HardwareComponent type as value.
    /// </summary>
    public IList<ConfigErrorComponent> SlotsWithConfigError { get; }

    /// <inheritdoc/>
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        // The null-conditional means a null info only fails later, in the base call.
        info?.AddValue("SlotsWithConfigError", SlotsWithConfigError, typeof(IDictionary<uint, HardwareComponent>));
        base.GetObjectData(info, context);
    }

    /// <summary>
    /// Converts the <see cref="SlotsWithConfigError"/> dictionary to a readable string.
    /// </summary>
    /// <param name="slotsWithConfigError">The dictionary with the slot with wrong configuration (key) and the associated HardwareComponent (value)
    /// <param name="message">Exception message. If empty a default error message will be generated.</param>
    /// .</param>
    /// <returns>The readable <see cref="string"/>.</returns>
    private static string SlotDictToString(IList<ConfigErrorComponent> slotsWithConfigError, string? message = null)
    {
        // A null or empty message falls back to the default text. Each list entry is formatted
        // with its ToString.
        return (string.IsNullOrEmpty(message) ? "HardwareComponent with invalid configuration" : message) + ": " + string.Join(", ", slotsWithConfigError);
    }
}
