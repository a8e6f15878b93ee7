namespace FentaTo.ETSConfiguration;

using FentaTo.DataTypes.Enums;
using LoadManagementPv.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using static FentaTo.PelviVia;
using static IPelviViaLoaderInterfaces.IPelviViaConnector;

/// <summary>
/// Structure for LoadManagement application configuration.
/// </summary>
public struct EtsLoadManagement
{
    /// <summary>
    /// Gets or sets a value indicating whether load management is enabled or not.
    /// </summary>
    public bool IsEnabled;

    /// <summary>
    /// Gets or sets the <see cref="EtsConfiguration.LoadManagementType"/>.
    /// </summary>
    public EtsConfiguration.LoadManagementType LoadManagementMode;

    /// <summary>
    /// Gets or sets the <see cref="EtsConfiguration.DlmConnectionPhase"/>.
    /// Defines over which phase the connected measuring device is connected.
    /// </summary>
    public EtsConfiguration.DlmConnectionPhase ConnectionPhase;

    /// <summary>
    /// Gets or sets the <see cref="EtsConfiguration.ExternalKnxSmartMeterType"/>.
    /// Defines if switch id selects either 'current' or 'power' as source from the KNX bus.
    /// </summary>
    public EtsConfiguration.ExternalKnxSmartMeterType MeterType;

    /// <summary>
    /// Gets or sets the process data type that is used to retrieve the current from the KNX bus for the
    /// 'measured decline of a connected measuring device' (DLM) functionality.
    /// </summary>
    public byte MeterTypeCurrentDptCode;

    /// <summary>
    /// Gets or sets the process data type that is used to retrieve the power from the KNX bus for the
    /// 'measured decline of a connected measuring device' (DLM) functionality.
    /// </summary>
    public byte MeterTypePowerDptCode;

    /// <summary>
    /// Gets or sets a value indicating whether power measured with extra feed-in needs to be considered.
    /// </summary>
    public bool PowerWithExtraFeedIn;

    /// <summary>
    /// Gets or sets a value indicating whether power measured via current (objects 51111, 51211) needs to be inverted.
    /// </summary>
    public bool PowerInverted;

    /// <summary>
    /// Gets or sets the main fuse.
    /// </summary>
    public byte Nh1Fuse;

    /// <summary>
    /// Gets or sets the load reserve.
    /// </summary>
    public byte LoadReserve;

    /// <summary>
    /// Gets or sets the heartbeat sending interval.
    /// </summary>
    public int MeterHeartbeatInterval;

    /// <summary>
    /// Gets or sets a value indicating whether monitor-object to cut the power hookup is used.
    /// </summary>
    public bool MeterMonitorObject;

    /// <summary>
    /// Gets or sets a value indicating whether load imbalance management is activated or not.
    /// </summary>
    public bool LoadImbalanceManagementActive;

    /// <summary>
    /// Gets or sets threshold when one phase is underloaded in relation to the lowest charging phase current when load imbalance management is active.
    /// </summary>
    public byte LoadImbalanceManagementLimit;

    /// <summary>
    /// Gets or sets the standard charging mode.
    /// </summary>
    public ChargingMode DefaultChargingMode;

    /// <summary>
    /// Gets or sets a collection of charging modes that are available.
    /// </summary>
    public List<ChargingMode> AllowedChargingModes;

    /// <summary>
    /// Gets or sets the duration of permitted grid usage during Eco charging per day.
    /// </summary>
    public TimeSpan MaxTimeGridConsumptionDuringEco;

    /// <summary>
    /// Gets or sets the battery charging mode for Eco.
    /// </summary>
    public BatteryMode ConfiguredBatteryMode;

    /// <summary>
    /// Initializes a new instance of the <see cref="EtsLoadManagement"/> struct.
    /// </summary>
    public EtsLoadManagement()
    {
        // The defaults describe a disabled dynamic management, so ToString returns only
        // "LoadManagement disabled".
        IsEnabled = false;
        LoadManagementMode = EtsConfiguration.LoadManagementType.Dynamic;
        ConnectionPhase = EtsConfiguration.DlmConnectionPhase.Dlm1Phase;
        MeterType = EtsConfiguration.ExternalKnxSmartMeterType.Power;
        MeterTypeCurrentDptCode = 0;
        MeterTypePowerDptCode = 0;
        PowerWithExtraFeedIn = false;
        PowerInverted = false;
        Nh1Fuse = 0;
        LoadReserve = 0;
        MeterHeartbeatInterval = 0;
        MeterMonitorObject = false;
        LoadImbalanceManagementActive = false;
        LoadImbalanceManagementLimit = 0;
        DefaultChargingMode = ChargingMode.Eco;
        // The default allowed list holds only the default mode, which keeps DefaultChargingMode
        // among the allowed modes.
        AllowedChargingModes = new List<ChargingMode>() { ChargingMode.Eco };
        MaxTimeGridConsumptionDuringEco = TimeSpan.Zero;
        ConfiguredBatteryMode = BatteryMode.NoBatteryAvailable;
    }

    /// <summary>
    /// Converts to string.
    /// </summary>
    /// <returns>Load management configuration as string.</returns>
    public override string ToString()
    {
        if (!IsEnabled)
        {
            return "LoadManagement disabled";
        }

        // The G format prints the enum name rather than its number.
        var result = $"LoadManagement enabled ({LoadManagementMode:G}), ";
        // Only Dynamic and Static are described here. Any other mode throws while load management
        // is enabled.
        switch (LoadManagementMode)
        {
            case EtsConfiguration.LoadManagementType.Dynamic:
                result += $"Fuse {Nh1Fuse}, " +
                $"Load Reserve {LoadReserve}, " +
                $"MeterType: {MeterType}, " +
                $"Current DPT Code: {MeterTypeCurrentDptCode}, " +
                $"Power DPT Code: {MeterTypePowerDptCode}" +
                $"{(PowerWithExtraFeedIn ? " (splitted)" : string.Empty)}" +
                $"{(PowerInverted ? " (inverted)" : string.Empty)}, " +
                $"phases: {ConnectionPhase}, " +
                $"Heartbeat Interval: {MeterHeartbeatInterval}, " +
                $"with{(MeterMonitorObject ? string.Empty : "out")} monitor object, " +
                $"LoadImbalanceManagement: {(LoadImbalanceManagementActive ? string.Empty : "in")}active" +
                $"{(LoadImbalanceManagementActive ? $" with {LoadImbalanceManagementLimit}A, " : ", ")}" +
                $"Allowed ChargingModes: {(AllowedChargingModes is null ? string.Empty : string.Join("/", AllowedChargingModes))}, " +
                $"Default ChargingMode: {DefaultChargingMode}, " +
                $"BatteryMode: {ConfiguredBatteryMode}, " +
                $"MaxTimeGridOnEco: {MaxTimeGridConsumptionDuringEco}.";
                break;
            case EtsConfiguration.LoadManagementType.Static:
                // The static mode has no meter, so only the fuse, phase, reserve and imbalance
                // settings are printed.
                result += $"Fuse {Nh1Fuse}, " +
                $"phases: {ConnectionPhase}, " +
                $"Load Reserve {LoadReserve}, " +
                $"LoadImbalanceManagement: {(LoadImbalanceManagementActive ? string.Empty : "in")}active" +
                $"{(LoadImbalanceManagementActive ? $" with {LoadImbalanceManagementLimit}A." : ".")}";
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return result;
    }
}
