using LoadManagementPv.Enums;
using LoadManagementPv.Interfaces;
using UnitValues;

namespace LoadManagementPv;

/// <summary>
/// Written by asynchronous updates; calculations work on a snapshot so values stay stable during
/// one cycle.
/// </summary>
public class StateBuffer : IStateBuffer, IReadOnlyStateBuffer
{
    /// <summary>
    ///     The currently active charging mode.
    /// </summary>
    public ChargingMode ActiveChargingMode { get; set; }

    /// <summary>
    ///     The NightModeStartTime for the last Nightmode session .
    /// </summary>
    public DateTime StartTimeForChargingModeNight { get; set; }
        
    /// <summary>
    ///     Holds the amount of energy from the smart meter that was last
    ///     active during the last Nightmode session.
    /// </summary>
    public EnergyValue EnergyValueForChargingModeNight { get; set; }
        
    /// <summary>
    ///     Holds the amount of energy from the smart meter that has been
    ///     active during the last Nightmode session.
    /// </summary>
    public EnergyValue EnergyValueForChargingModeMinimum { get; set; }

    /// <summary>
    ///     Create a snapshot of the current state for stable calculation even with async updates.
    /// </summary>
    /// <returns>Read only state</returns>
    public IReadOnlyStateBuffer GetSnapshot()
    {
        // Shallow copy
        var computationBuffer = (StateBuffer)MemberwiseClone();

        // Deep copy
        computationBuffer.SmartMeterCurrent = SmartMeterCurrent.Clone();
        // Readings and slot lists are copied so later writes to this buffer do not change a
        // snapshot already in use.
        computationBuffer.SmartMeterPower = SmartMeterPower.Clone();

        computationBuffer.ConsumersWithBoostState = new List<SlotNumber>(ConsumersWithBoostState);
        computationBuffer.ConsumersWithPrioState = new List<SlotNumber>(ConsumersWithPrioState);

        return computationBuffer;
    }

    /// <summary>
    ///     Smart meter current readings of currents flow to or from the grid.
    /// </summary>
    public SmartMeterCurrentReading SmartMeterCurrent { get; set; } = new();

    /// <summary>
    ///     Smart meter current readings of power flow to or from the grid.
    /// </summary>
    public SmartMeterActivePowerReading SmartMeterPower { get; set; } = new();

    /// <summary>
    ///     Soc level of the battery, if it has one, otherwise Zero.
    /// </summary>
    public PercentageValue BatterySoC { get; set; } = new(0f);

    /// <summary>
    ///     Power flowing from the battery inverter to the grid.
    /// </summary>
    public PowerValue BatteryInverterAcDischargePower { get; set; } = PowerValue.PowerZero;

    /// <summary>
    ///     Power flowing from the shunt-hybrid inverter 
    /// </summary>
    public PowerValue HybridInverterPvAcPower { get; set; } = PowerValue.PowerZero;

    /// <summary>
    ///     List of consumers that should be boosted with higher prio.
    /// </summary>
    public IList<SlotNumber> ConsumersWithBoostState { get; set; } = new List<SlotNumber>();

    /// <summary>
    ///     List of consumers that should be skipped in the power distribution.
    ///     These consumers are only turned off on threshold undershoot.
    /// </summary>
    public IList<SlotNumber> ConsumersWithPrioState { get; set; } = new List<SlotNumber>();
}
