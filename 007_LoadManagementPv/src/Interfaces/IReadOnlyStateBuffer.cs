/*
 * Read-only view of the inputs a calculation uses: smart meter current and power readings, battery
 * state of charge and discharge power, PV power, the slots flagged boost or prio, the active
 * charging mode, and the night and minimum charging settings. IStateBuffer adds setters over these
 * same members.
 */
namespace LoadManagementPv.Interfaces;

using System;
using System.Collections.Generic;

using LoadManagementPv.Enums;

using UnitValues;

public interface IReadOnlyStateBuffer
{
    SmartMeterCurrentReading SmartMeterCurrent { get; }

    SmartMeterActivePowerReading SmartMeterPower { get; }

    PercentageValue BatterySoC { get; }

    PowerValue BatteryInverterAcDischargePower { get; }

    PowerValue HybridInverterPvAcPower { get; }

    IList<SlotNumber> ConsumersWithBoostState { get; }

    IList<SlotNumber> ConsumersWithPrioState { get; }

    ChargingMode ActiveChargingMode { get; }

    DateTime StartTimeForChargingModeNight { get; }

    EnergyValue EnergyValueForChargingModeNight { get; }

    EnergyValue EnergyValueForChargingModeMinimum { get; }
}
