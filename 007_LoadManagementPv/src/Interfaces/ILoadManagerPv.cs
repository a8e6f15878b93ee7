/*
 * Public face of the PV load manager. Callers feed it smart meter currents and powers per phase,
 * PV power, battery discharge power and state of charge, night and minimum charging settings, and
 * per-slot boost or prio flags. They then start it and drive the calculation steps and the
 * emergency interruption supervisor asynchronously. Changes to the active charging mode are
 * announced through ActiveChargingModeChanged, and errors through the OnErrorStateChanged
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using LoadManagementPv.Enums;
using LoadManagementPv.Structs;

using UnitValues;

namespace LoadManagementPv.Interfaces;

public interface ILoadManagerPv : IDisposable
{
    LmConfig LmConfiguration { get; }

    /// <summary>
    /// Init-only, so the list reference can be set only while the object is being initialized.
    /// </summary>
    IList<ILoadManagementConsumer> ElectricalConsumers { get; init; }

    Task TriggerNextCalculationStepAsync();

    Task RunEmergencyInterruptionSupervisor();

    bool SetActiveChargingMode(ChargingMode chargingMode);

    event Action<ChargingMode> ActiveChargingModeChanged;

    void SmartMeterMonitoringObjectTriggered();

    /// <summary>
    /// Each phase has its own setter for current and for power, so one phase can be updated at a
    /// time.
    /// </summary>
    void SetSmartMeterCurrentL1(CurrentValue currentValue);

    void SetSmartMeterCurrentL2(CurrentValue currentValue);

    void SetSmartMeterCurrentL3(CurrentValue currentValue);

    void SetSmartMeterPowerL1(PowerValue powerValue);

    void SetSmartMeterPowerL2(PowerValue powerValue);

    void SetSmartMeterPowerL3(PowerValue powerValue);

    void PeakConsumerTriggered();

    void SetLoadPeakManagementValue(CurrentValue currentValue);

    void SetConsumerBoostState(SlotNumber slot, bool enable);

    void SetConsumerPrioState(SlotNumber slot, bool enable);

    void SetStartTimeForChargingModeNight(DateTime startTime);

    void SetEnergyValueForChargingModeNight(EnergyValue energyValue);

    void SetEnergyValueForChargingModeMinimum(EnergyValue energyValue);

    Action<LoadManagementError> OnErrorStateChanged { set; }

    void Start();

    void SetHybridInverterPvPower(PowerValue power);

    void SetBatteryDischargePower(PowerValue power);

    void SetBatterySoc(PercentageValue soc);
}
