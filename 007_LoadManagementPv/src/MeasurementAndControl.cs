/*
 * Turns one snapshot of smart meter and battery inverter readings into current budgets and drives
 * a chain of load management layers once per call. TriggerCalculation computes per-phase headroom
 * below the configured maximum current. It also computes an eco budget from grid export, adjusted
 * for battery power according to the battery mode and for a phase switch reservation. It then has
 * the first layer decrease current, decrease imbalance and finally increase current, in that
 * order. LmConfig must be given in the initializer and FirstLmLayer set before the first call.
 */
using log4net;
using LoadManagementPv.Enums;
using LoadManagementPv.Interfaces;
using LoadManagementPv.Structs;
using Schedulers;
using UnitValues;

namespace LoadManagementPv;

/// <summary>
///     Measurement and control part of load management.
/// </summary>
public class MeasurementAndControl : IMeasurementAndControl, ILayerMeasurements
{
    /// <summary>
    /// Updated with every complete snapshot before its Value is read as the estimated maximum
    /// battery discharge power.
    /// </summary>
    private readonly IMaximumDischargePowerEstimator _maximumDischargePowerEstimator;
    private readonly BatteryMode _batteryMode;
    private readonly CurrentValue _maxCurrent;
    private static readonly ILog Logger = LogManager.GetLogger(typeof(MeasurementAndControl).FullName);

    public MeasurementAndControl(
        IMaximumDischargePowerEstimator? maximumDischargePowerEstimator = null)
    {
        _maximumDischargePowerEstimator =
            maximumDischargePowerEstimator ?? new MaximumDischargePowerEstimator();
    }

    public IDiscreteTimer MaxGridConsumptionTimer { get; private init; } = null!;

    public ILmLayerControl? FirstLmLayer { private get; set; }

    /// <summary>
    /// The init accessor is the only place the readonly fields and the timer are assigned, so
    /// LmConfig has to appear in the object initializer.
    /// </summary>
    public LmConfig LmConfig {
        init {
            _maxCurrent = value.GetMaxCurrent();
            _batteryMode = value.BatteryMode;
            MaxGridConsumptionTimer = new DiscreteTimer(LoadManagerPv.DurationBetweenSteps) {
                ExpirationTimeSpan = value.EcoLayerInterruptionDelay
            };
        }
    }

    /// <summary>
    ///     Invoked with the <see cref="SmartMeterValueState" /> of each calculation.
    /// </summary>
    public Action<SmartMeterValueState>? OnSmartMeterValueStateChanged { get; set; }

    public void TriggerCalculation(
        ref IReadOnlyStateBuffer stateValues,
        ThreePhaseCurrent currentReservation = default)
    {
        var smartMeterCurrent = stateValues.SmartMeterCurrent.AsThreePhaseCurrent(stateValues.SmartMeterPower);
        var smartMeterPower = stateValues.SmartMeterPower.AsThreePhasePower();

        Logger.Debug(
            $"SM Current: {smartMeterCurrent}, " + $"SM Power: {smartMeterPower} (Sum={smartMeterPower.Balance})");

        // A missing or NaN phase in either reading ends the cycle after reporting Incomplete, so
        // the estimator is not updated and no layer is touched.
        if (smartMeterCurrent.IsAnyPhaseNaN() ||
            smartMeterPower.IsAnyPhaseNaN())
        {
            Logger.Debug("SmartMeterReading not complete yet");
            OnSmartMeterValueStateChanged?.Invoke(SmartMeterValueState.Incomplete);
            return;
        }

        OnSmartMeterValueStateChanged?.Invoke(SmartMeterValueState.Complete);

        _maximumDischargePowerEstimator.Update(stateValues);

        // Headroom per phase, e.g. 32 A maximum with 10 A on L1 leaves 22 A; a phase feeding in
        // carries negative current and so gains headroom.
        var availableCurrentForPowerLayers = new ThreePhaseCurrent(_maxCurrent - smartMeterCurrent.L1,
            _maxCurrent - smartMeterCurrent.L2, _maxCurrent - smartMeterCurrent.L3);

        // Export shows as a negative balance, so negating it makes surplus positive: exporting
        // 1500 W gives +1500 W.
        var ecoPowerSum = smartMeterPower.Balance * -1;

        var batteryInverterAcDischargePower = stateValues.BatteryInverterAcDischargePower;
        if (_batteryMode != BatteryMode.NoBatteryAvailable)
        {
            var batteryInverterChargePower = batteryInverterAcDischargePower * -1;
            var batteryMaxDischargePower = _maximumDischargePowerEstimator.Value;

            switch (_batteryMode)
            {
                // Adds the negated battery power unless the inverter discharges at exactly the
                // estimated maximum; e.g. 2000 W discharge with a 3000 W estimate subtracts 2000
                // W, while 3000 W against 3000 W leaves the sum unchanged.
                case BatteryMode.UseOnlyPv:
                    // Logic for a PV-only inverter / hybrid inverter
                    if (!batteryMaxDischargePower.Equals(batteryInverterAcDischargePower) ||
                        !batteryInverterAcDischargePower.IsPositive())
                    {
                        ecoPowerSum += batteryInverterChargePower;
                        Logger.Debug($"Adding {batteryInverterChargePower} batteryInverterAcChargePower to EcoPower");
                    }
                    else
                    {
                        Logger.Debug(
                            $"Hybrid-Inverter on limit ({batteryMaxDischargePower} != {batteryInverterAcDischargePower} AND {batteryInverterAcDischargePower} > 0), NOT adding {batteryInverterChargePower} batteryInverterAcChargePower to EcoPower");
                    }

                    break;
                // Removes the actual battery power and adds the estimated maximum: export 1000 W,
                // discharge 500 W, estimate 3000 W gives 1000 − 500 + 3000 = 3500 W.
                case BatteryMode.UsePvAndBattery:
                    // Powermeter value contains the battery inverter power even though the manufacturer
                    // will say the device can only control the PV power. Therefore, that charge(negative)/
                    // discharge power (positive) needs to be removed from the available power or added in
                    // the case of charging
                    ecoPowerSum = ecoPowerSum + batteryInverterChargePower + batteryMaxDischargePower;
                    Logger.Debug($"Adding {batteryInverterChargePower} batteryInverterAcChargePower to EcoPower");
                    Logger.Debug($"Adding {batteryMaxDischargePower} batteryMaxDischargePower to EcoPower");
                    break;
            }
        }

        Logger.Debug($"Subtracting phase switch reservation by {currentReservation}");
        // Taking the reservation off both budgets keeps the layers from handing it out.
        availableCurrentForPowerLayers -= currentReservation;
        ecoPowerSum -= new PowerValue(currentReservation.Balance);

        var controlUnit = new LmControlUnit { CurrentForPowerLayers = availableCurrentForPowerLayers, CurrentSumForEcoLayers = new CurrentValue(ecoPowerSum) };


        switch (_batteryMode)
        {
            // Battery discharge is not counted as available, so the timer only runs while grid plus battery draw is positive
            case BatteryMode.UseOnlyPv when !(smartMeterPower.Balance + batteryInverterAcDischargePower).IsPositive():
            // Otherwise the timer only runs while power is drawn from the grid
            case not BatteryMode.UseOnlyPv when !smartMeterPower.Balance.IsPositive():
            {
                // Reset followed by the unconditional Increment leaves the timer at one step, so
                // it only accumulates over consecutive cycles with net grid draw.
                MaxGridConsumptionTimer.Reset();
                break;
            }
        }
        MaxGridConsumptionTimer.Increment();

        Logger.Debug($"Decrease control unit: {controlUnit}");
        // Current released by each decrease is added to the control unit before IncreaseCurrent,
        // so it can be redistributed in the same cycle.
        var layerFreedCurrent = FirstLmLayer!.DecreaseCurrent(controlUnit);
        Logger.Debug($"Freed current after decrease: {layerFreedCurrent}");
        controlUnit += layerFreedCurrent;

        Logger.Debug("Decrease imbalance");
        layerFreedCurrent = FirstLmLayer.DecreaseImbalance(controlUnit);
        Logger.Debug($"Freed current after decrease imbalance: {layerFreedCurrent}");
        controlUnit += layerFreedCurrent;

        Logger.Debug($"Control unit increase: {controlUnit}");
        FirstLmLayer.IncreaseCurrent(controlUnit);
    }
}
