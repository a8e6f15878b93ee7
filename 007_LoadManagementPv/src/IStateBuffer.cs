/*
 * Writable form of the state buffer: each member is redeclared with new to add a setter under the
 * same name, so code holding IStateBuffer can write while code holding IReadOnlyStateBuffer can
 * only read.
 */
namespace LoadManagementPv;

using System;
using System.Collections.Generic;

using LoadManagementPv.Enums;
using LoadManagementPv.Interfaces;
using UnitValues;

public interface IStateBuffer : IReadOnlyStateBuffer
{
    public new SmartMeterCurrentReading SmartMeterCurrent { get; set; }

    public new SmartMeterActivePowerReading SmartMeterPower { get; set; }

    public new PercentageValue BatterySoC { get; set; }

    public new PowerValue BatteryInverterAcDischargePower { get; set; }

    public new PowerValue HybridInverterPvAcPower { get; set; }

    public new IList<SlotNumber> ConsumersWithBoostState { get; set; }

    public new IList<SlotNumber> ConsumersWithPrioState { get; set; }

    public new ChargingMode ActiveChargingMode { get; set; }

    public new DateTime StartTimeForChargingModeNight { get; set; }

    public new EnergyValue EnergyValueForChargingModeNight { get; set; }

    public new EnergyValue EnergyValueForChargingModeMinimum { get; set; }

    /// <summary>
    /// Returns a read-only state buffer, the type that the layer management and measurement
    /// interfaces take by ref.
    /// </summary>
    public IReadOnlyStateBuffer GetSnapshot();
}
