/*
 * Estimates the available battery discharge power, updating the estimate on each Update call from
 * the state buffer. When the three-phase grid balance is positive beyond 46 W for more than three
 * consecutive updates, the estimate is pinned to the current discharge power and the SoC and PV
 * power at that moment are remembered. Otherwise it rises to any higher discharge power and, once
 * the delay timer has expired, adds 1 A worth of power per update if SoC rose by five points or PV
 * power fell.
 */
using log4net;
using LoadManagementPv.Interfaces;
using Schedulers;
using UnitValues;

namespace LoadManagementPv;

public class MaximumDischargePowerEstimator : IMaximumDischargePowerEstimator
{
    private static readonly ILog Logger = LogManager.GetLogger(typeof(MaximumDischargePowerEstimator).FullName);
    private readonly IDiscreteTimer _increaseDelayTimer;
    private int _gridConsumptionCounter;
    private PercentageValue _lastSoc = new(0);
    private PowerValue _lastPvInverterPower = PowerValue.PowerZero;

    public PowerValue Value { get; private set; } = PowerValue.PowerZero;

    public MaximumDischargePowerEstimator(IDiscreteTimer? increaseDelayTimer = null)
    {
        _increaseDelayTimer = increaseDelayTimer ?? new DiscreteTimer(LoadManagerPv.DurationBetweenSteps);
        _increaseDelayTimer.ExpirationTimeSpan = TimeSpan.FromMinutes(10);
        // Starts expired so that increases are allowed before any limit has been found.
        _increaseDelayTimer.ForceExpired();
    }

    public void Update(IReadOnlyStateBuffer stateBuffer)
    {
        _increaseDelayTimer.Increment();

        var currentBatteryDischargePower = stateBuffer.BatteryInverterAcDischargePower;

        var smartMeterPower = stateBuffer.SmartMeterPower.AsThreePhasePower();
        if (smartMeterPower.IsBalancePositive(new Watt(46)))
        {
            Logger.Debug(
                $"Grid consumption detected with {stateBuffer.SmartMeterPower.AsThreePhasePower().Balance}.");

            _gridConsumptionCounter++;
        }
        else
        {
            Logger.Debug(
                $"No grid consumption detected with {stateBuffer.SmartMeterPower.AsThreePhasePower().Balance}.");

            _gridConsumptionCounter = 0;
        }

        // Check for battery discharge limit
        if (_gridConsumptionCounter > 3)
        {
            Value = currentBatteryDischargePower;
            _lastSoc = stateBuffer.BatterySoC;
            _lastPvInverterPower = stateBuffer.HybridInverterPvAcPower;
            _increaseDelayTimer.Reset();

            Logger.Debug(
                $"Hybrid limit detected with SoC={_lastSoc}, HybridInverterPower={_lastPvInverterPower}.");

            return;
        }

        if (currentBatteryDischargePower > Value)
        {
            Value = currentBatteryDischargePower;
        }

        // Value is at least the current discharge power here, so the last test caps growth at 96 A
        // worth of power above it.
        if ((stateBuffer.BatterySoC.Value >= _lastSoc.Value + 5 ||
             stateBuffer.HybridInverterPvAcPower < _lastPvInverterPower) &&
            _increaseDelayTimer.IsExpired() &&
            Value < currentBatteryDischargePower + new PowerValue(CurrentValue.FromUnit(96,
                CurrentUnit.Ampere)))
        {
            var offset = new PowerValue(CurrentValue.FromUnit(1, CurrentUnit.Ampere));
            Value += offset;
        }
    }
}
