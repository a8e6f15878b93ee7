using System.Collections.Generic;
using static FentaTo.PelviVia;

namespace FentaTo.ETSConfiguration;

/// <summary>
/// Struct to define how an item will be send.
/// </summary>
public struct SendingBehavior
{
    /// <summary>
    /// Gets or sets the sending type.
    /// </summary>
    public EtsConfiguration.CoSendingType SendingType { get; set; }

    /// <summary>
    /// Gets or sets the interval in seconds (interval mode only).
    /// </summary>
    public uint Interval { get; set; }
}

/// <summary>
/// Dictionary with all send behaviors.
/// </summary>
public class SendingBehaviors
{
    /// <summary>
    /// Gets or sets the send behavior dictionary (generated in ApplicationDataConfigFile).
    /// </summary>
    public Dictionary<SendingBehaviorType, SendingBehavior> Type { get; set; } = new();

    /// <summary>
    /// Converts to string.
    /// </summary>
    /// <returns>Send behaviors as string.</returns>
    public override string ToString()
    {
        // The indexer throws KeyNotFoundException if any of these three behaviour types is missing
        // from Type.
        return $"Fault: {BehaviorToString(SendingBehaviorType.Error)}, " +
            $"CPE: {BehaviorToString(SendingBehaviorType.CurrentPowerEnergy)}, " +
            $"Temp: {BehaviorToString(SendingBehaviorType.Temperature)}";
    }

    /// <summary>
    /// Converts send behavior to string.
    /// </summary>
    /// <param name="type">Type of behavior.</param>
    /// <returns>Send behavior as string.</returns>
    private string BehaviorToString(SendingBehaviorType type) => $"{Type[type].SendingType}/{Type[type].Interval}";
}
