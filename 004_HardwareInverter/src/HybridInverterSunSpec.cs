/*
 * Polls a SunSpec hybrid inverter every five seconds, splitting its measured AC power into a solar
 * share and a battery share and deriving a battery status from event bits, the reported status and
 * the last battery power. Before any reads, ChildInitPropertyHandlers registers the properties
 * with the property reader. SetupPolling then schedules the power split and the status evaluation
 * as separate jobs. The power job stores `_solarAcPower` and `_batteryAcPower`, and both status
 * evaluations read those fields, so a status always reflects the most recently completed power
 * poll. Each read path logs failures through its own OneTimeLog and resets that log when the read
 * succeeds.
 */
using System;
using System.Collections;
using System.Linq;
using ErrorHandler.Errors.Inverter;
using ErrorHandler.Interfaces;
using HardwareComponentsShared;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Helpers;
using HardwareInverter.DataTypes;
using HardwareInverter.Events;
using HardwareInverter.Interfaces;
using HardwareInverter.SunSpec;
using log4net;
using UnitValues;

namespace HardwareInverter;

/// <summary>
///     Hardware wrapper class for reading and control Sunspec battery inverter
/// </summary>
/// <seealso cref="HardwareInverter.GenericInverterSunSpec" />
public class HybridInverterSunSpec : GenericInverterSunSpec, ISolarInverter, IBatteryInverter
{
    /// <summary>
    /// One OneTimeLog per read path, so a success on one path resets only that path's log and
    /// leaves the others untouched.
    /// </summary>
    private readonly OneTimeLog _acPowerReadErrorLog;
    private readonly OneTimeLog _acEnergyReadErrorLog;
    private readonly OneTimeLog _eventReadErrorLog;
    private readonly OneTimeLog _stateReadErrorLog;
    private readonly OneTimeLog _batteryDataReadErrorLog;
    private readonly OneTimeLog _stateOfChargeReadErrorLog;
    private readonly OneTimeLog _dcPowerReadErrorLog;
    private readonly OneTimeLog _eventStatusInfoLog;
    private readonly OneTimeLog _stateInfoLog;
    private readonly OneTimeLog _solarAndBatteryDataWarnLog;
    /// <summary>
    /// Null until the first run of ReadSolarAndBatteryData; while null, the status evaluations pass
    /// PowerValue.PowerNaN instead of a Watt.
    /// </summary>
    private float? _solarAcPower;
    private float? _batteryAcPower;

    /// <summary>
    ///     Initializes a new instance of the <see cref="HybridInverterSunSpec" /> class.
    /// </summary>
    /// <param name="inverterInitData">The initialize data.</param>
    /// <param name="inverterInitSunSpecData">The SunSpec initialize data.</param>
    /// <param name="errorCallbackDelegates">The error callback delegates.</param>
    /// <param name="sunSpec">The SunSpec.</param>
    /// <param name="sunSpecRegisterProvider">The SunSpec register provider.</param>
    /// <param name="inverterPropertyProvider">The inverter property provider.</param>
    /// <param name="inverterPropertyReader">The inverter property reader.</param>
    /// <param name="inverterStatusEvaluation">The inverter status evaluation.</param>
    public HybridInverterSunSpec(
        InverterInitData inverterInitData,
        InverterInitSunSpecData inverterInitSunSpecData,
        IInverterErrorDelegate errorCallbackDelegates,
        ISunSpec? sunSpec = null,
        ISunSpecRegisterProvider? sunSpecRegisterProvider = null,
        IInverterPropertyProvider? inverterPropertyProvider = null,
        IInverterPropertyReader? inverterPropertyReader = null,
        IInverterStatusEvaluation? inverterStatusEvaluation = null
        )
        : base(
            inverterInitData,
            inverterInitSunSpecData,
            errorCallbackDelegates,
            sunSpec,
            sunSpecRegisterProvider,
            inverterPropertyProvider,
            inverterPropertyReader,
            inverterStatusEvaluation)
    {
        _acPowerReadErrorLog = new OneTimeLog(Logger);
        _acEnergyReadErrorLog = new OneTimeLog(Logger);
        _eventReadErrorLog = new OneTimeLog(Logger);
        _batteryDataReadErrorLog = new OneTimeLog(Logger);
        _stateOfChargeReadErrorLog = new OneTimeLog(Logger);
        _dcPowerReadErrorLog = new OneTimeLog(Logger);
        _stateReadErrorLog = new OneTimeLog(Logger);
        // One time logs with logging
        _eventStatusInfoLog = new OneTimeLog(Logger, OneTimeLog.LogLevel.Info);
        _stateInfoLog = new OneTimeLog(Logger, OneTimeLog.LogLevel.Info);
        _solarAndBatteryDataWarnLog = new OneTimeLog(Logger, OneTimeLog.LogLevel.Warn);
    }

    #region Initialization

    /// <summary>
    ///     Disposes of battery inverter interface object
    /// </summary>
    /// <param name="disposing">True if managed objects should be disposed, otherwise unmanaged objects only are disposed</param>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
    }

    #endregion

    #region Poll

    /// <summary>
    ///     Sets up polling of the PvSinverter parameters if set up to be polled.
    /// </summary>
    protected override void SetupPolling()
    {
        // Both jobs run on the same five-second period, and ReadBatteryInternalState uses whatever
        // battery power the latest completed ReadSolarAndBatteryData stored.
        Scheduler.Add(ReadSolarAndBatteryData, TimeSpan.FromSeconds(5));
        Scheduler.Add(ReadBatteryInternalState, TimeSpan.FromSeconds(5));
        // The check runs once, at setup time, so a handler that subscribes after SetupPolling
        // never starts energy polling; this matches the AcEnergy condition in
        // ChildInitRequiredProperties.
        if (SolarAcEnergyChanged != null)
        {
            Scheduler.Add(ReadAcEnergy, TimeSpan.FromSeconds(5));
        }

        base.SetupPolling();
    }

    /// <inheritdoc />
    protected override void ChildInitPropertyHandlers(PropertyName propertyName)
    {
        // The reader is created lazily on the first call, and `??=` keeps a reader that was
        // injected through the constructor.
        InverterPropertyReader ??= new InverterPropertyReader(
            InverterInitData.Slot, 
            ReadRegisters, 
            SunSpec, 
            InverterPropertyProvider);
        
        // Only these five property names are queued on the reader; any other name passed in is
        // ignored here.
        switch (propertyName)
        {
            case PropertyName.AcPower:
            case PropertyName.BatteryData:
            case PropertyName.BatteryEvent:
            case PropertyName.BatteryStatus:
            case PropertyName.AcEnergy:
                // Prepare registers into the queue
                InverterPropertyReader.AddProperty(propertyName);
                break;
        }
    }

    /// <inheritdoc />
    protected override void ChildInitRequiredProperties()
    {
        // AcPower is the only property that is always required as supported; the battery
        // properties are optional, and AcEnergy is added only under the same subscriber condition
        // used for polling.
        RequiredProperties.Add(new OptionalProperty(PropertyName.BatteryEvent));
        RequiredProperties.Add(new OptionalProperty(PropertyName.BatteryStatus));
        RequiredProperties.Add(new SupportedProperty(PropertyName.AcPower));
        RequiredProperties.Add(new OptionalProperty(PropertyName.BatteryData));
        if (SolarAcEnergyChanged != null)
        {
            RequiredProperties.Add(new SupportedProperty(PropertyName.AcEnergy));
        }
    }
    #endregion

    #region Handlers

    /// <summary>
    ///     Solar AC power events.
    /// </summary>
    public event EventHandler<PowerEventArgs>? SolarAcPowerChanged;

    /// <summary>
    ///     Solar AC energy events.
    /// </summary>
    public event EventHandler<EnergyEventArgs>? SolarAcEnergyChanged;

    /// <summary>
    ///     Battery status events.
    /// </summary>
    public event EventHandler<InverterStatusEventArgs>? BatteryStatusChanged;

    /// <summary>
    ///     State of Charge events.
    /// </summary>
    public event EventHandler<PercentageEventArgs>? StateOfChargeChanged;

    /// <summary>
    ///     Battery AC power events.
    /// </summary>
    public event EventHandler<PowerEventArgs>? BatteryAcPowerChanged;

    /// <summary>
    ///     Battery AC energy events.
    /// </summary>
    public event EventHandler<EnergyEventArgs>? BatteryAcEnergyChanged;

    /// <summary>
    /// Derives the solar share as AC power minus battery DC power, clamped at zero. For example,
    /// 3000 W AC with 1000 W from the battery gives 2000 W solar; -500 W battery (negative) gives
    /// 3500 W; 500 W AC with 800 W battery gives -300 W, which is clamped to 0.
    /// </summary>
    private void ReadSolarAndBatteryData()
    {
        // ReadAcPower yields NaN on failure in this class (the SMA subclass yields 0), so the `??
        // 0` applies only to a null return.
        var readBatteryAcPower = ReadAcPower();
        var acPower = readBatteryAcPower ?? 0;
        var batteryData = ReadBatteryData();
        // SetMissingDataToDefault has already replaced a missing DC power with NaN, so a missing
        // value arrives here as NaN rather than null.
        var batteryPower = batteryData.DcPower ?? 0;
        
        // When either value is NaN, no subtraction happens: the raw AC power is published as the
        // solar power, and the NaN battery value is published unchanged.
        if (float.IsNaN(acPower) || float.IsNaN(batteryPower))
        {
            _solarAndBatteryDataWarnLog.Log($"Battery power calculation is inaccurate, because read invalid values. Power Solar = {acPower} Battery = {batteryPower}");
        }
        else
        {
            acPower -= batteryPower;
            if (acPower < 0)
            {
                acPower = 0;
            }
            _solarAndBatteryDataWarnLog.Reset();
        }
        // A missing SoC was set to NaN by SetMissingDataToDefault, so the event then carries a NaN
        // percentage.
        var stateOfCharge = batteryData.SoC ?? 0;

        // Raises a StateOfCharge event
        StateOfChargeChanged?.Invoke(this, new PercentageEventArgs(new PercentageValue(stateOfCharge)));
        
        // The cached values are stored alongside the events so that the next status evaluation can
        // use them.
        _solarAcPower = acPower;
        SolarAcPowerChanged?.Invoke(this, new PowerEventArgs(new Watt(acPower)));
        _batteryAcPower = batteryPower;
        BatteryAcPowerChanged?.Invoke(this, new PowerEventArgs(new Watt(batteryPower)));
    }

    /// <summary>
    ///     Reads the inverter output AC power and charge data.
    /// </summary>
    protected virtual float? ReadAcPower()
    {
        // Virtual so a subclass can choose a different fallback; here a failed read yields NaN,
        // which makes ReadSolarAndBatteryData skip the split.
        if (!InverterPropertyReader.TryReadProperty<float>(PropertyName.AcPower, out var acPower))
        {
            acPower = float.NaN;
            _acPowerReadErrorLog.Log("Failed get AC power, so it is set to default");
        }
        else
        {
            _acPowerReadErrorLog.Reset();
        }

        return acPower;
    }

    private void ReadAcEnergy()
    {
        if (!InverterPropertyReader.TryReadProperty<float>(PropertyName.AcEnergy, out var acEnergy))
        {
            // A failed read publishes nothing, so subscribers keep the last reported total.
            _acEnergyReadErrorLog.Log("Failed get AC energy, so no value is published");
            return;
        }
        else
        {
            _acEnergyReadErrorLog.Reset();
        }

        SolarAcEnergyChanged?.Invoke(this, new EnergyEventArgs(new WattHour(acEnergy)));
    }

    private BatteryData ReadBatteryData()
    {
        // Whatever TryReadProperty leaves in `batteryData` is passed on; SetMissingDataToDefault
        // then fills its null fields, so callers see NaN rather than null.
        if (!InverterPropertyReader.TryReadProperty<BatteryData>(PropertyName.BatteryData, out var batteryData))
        {
            _batteryDataReadErrorLog.Log("Failed get Battery data, so it is set to default");
        }
        else
        {
            _batteryDataReadErrorLog.Reset();
        }

        SetMissingDataToDefault(ref batteryData);
        return batteryData;
    }

    /// <summary>
    /// Fills a null DcPower or SoC with the given defaults, which are NaN unless a caller passes
    /// others; the DC power log is reset when a value is present.
    /// </summary>
    private void SetMissingDataToDefault(ref BatteryData batteryData, float defaultPower = float.NaN, float defaultSoC = float.NaN)
    {
        if (!batteryData.DcPower.HasValue)
        {
            _dcPowerReadErrorLog.Log("Battery power data is null, so it is set to default");
            batteryData.DcPower = defaultPower;
        }
        else
        {
            _dcPowerReadErrorLog.Reset();
        }

        if (!batteryData.SoC.HasValue)
        {
            _stateOfChargeReadErrorLog.Log("Battery state of charge is null, so it is set to default");
            batteryData.SoC = defaultSoC;
        }
    }

    /// <summary>
    /// Combines the event flag, the reported status and the cached battery power into one status.
    /// The event is raised on every poll. Only Fault sets the battery error; every other result,
    /// including Unknown, clears it.
    /// </summary>
    private void ReadBatteryInternalState()
    {
        var internalError = ReadBatteryEvent();
        var status = ReadBatteryStatus();
        var newInverterStatus = EvaluateBatteryStatusCondition(internalError, status);
        BatteryStatusChanged?.Invoke(this, new InverterStatusEventArgs(newInverterStatus));
        if (newInverterStatus == InverterStatus.Fault)
        {
            ErrorHandlerDelegates.SetError(FunctionUnspecificErrors.BatteryInverterSpecificError);
        }
        else
        {
            ErrorHandlerDelegates.UnsetError(FunctionUnspecificErrors.BatteryInverterSpecificError);
        }
    }

    /// <summary>
    /// Returns null when the read fails, true when any bit in the event field is set, and false
    /// when none is.
    /// </summary>
    private bool? ReadBatteryEvent()
    {
        if (!InverterPropertyReader.TryReadProperty<BitArray>(PropertyName.BatteryEvent, out var eventStatus))
        {
            _eventReadErrorLog.Log("Failed get internal error state, so it is set to default.");
            return null;
        }

        _eventReadErrorLog.Reset();
        var val = eventStatus.Cast<bool>().Contains(true);
        if (val)
        {
            // Packs the bits into a single int for the log message (for example, bits 0 and 3 set
            // give 9). This requires the field to hold at most 32 bits, or CopyTo throws.
            var target = new int[1];
            eventStatus.CopyTo(target, 0);
            _eventStatusInfoLog.Log($"Battery event value is {target[0]}");
        }
        else
        {
            _eventStatusInfoLog.Reset();
        }

        return val;
    }

    private InverterStatus ReadBatteryStatus()
    {
        // A failed read yields Unknown. A successful read is logged at Info level only when it is
        // Fault.
        if (!InverterPropertyReader.TryReadProperty<InverterStatus>(PropertyName.BatteryStatus, out var status))
        {
            _stateReadErrorLog.Log("Failed get battery inverter status, so it is set to default.");
            return InverterStatus.Unknown;
        }

        _stateReadErrorLog.Reset();
        if (status == InverterStatus.Fault)
        {
            _stateInfoLog.Log($"Battery status value is {status:G}");
        }
        else
        {
            _stateInfoLog.Reset();
        }

        return status;
    }
    
    /// <summary>
    ///     Evaluate status for battery inverter's status business rule
    /// </summary>
    /// <param name="internalError">Flag for internal error</param>
    /// <param name="currentStatus">Current status evaluated for the battery inverter when available</param>
    /// <returns>Battery inverter status</returns>
    private InverterStatus EvaluateBatteryStatusCondition(bool? internalError, InverterStatus currentStatus)
    {
        // Uses the battery power cached by the last power poll. Before the first poll it uses
        // PowerNaN, which gives Unknown unless a fault is present.
        var powerValue = _batteryAcPower == null ? PowerValue.PowerNaN : new Watt((double)_batteryAcPower);
        if (!InverterStatusEvaluation.EvaluateBatteryStatus(out var status, internalError, powerValue, currentStatus))
        {
            Logger.Error($"Failed evaluating battery status {currentStatus} and {powerValue}.");
            return InverterStatus.Unknown;
        }

        return status;
    }

    /// <inheritdoc />
    protected override InverterStatus EvaluateInverterStatusCondition(bool? internalError, InverterStatus currentStatus)
    {
        // Evaluates the solar share left after subtracting battery power, not the raw AC reading.
        // For example, 3000 W AC with 3000 W from the battery leaves 0 W of solar power.
        var powerValue = _solarAcPower == null ? PowerValue.PowerNaN : new Watt((double)_solarAcPower);
        if (!InverterStatusEvaluation.EvaluateSolarStatus(out var status, internalError, powerValue, currentStatus))
        {
            Logger.Error($"Failed evaluating solar inverter status {currentStatus} and {powerValue}.");
            return InverterStatus.Unknown;
        }

       return status;
    }

    #endregion
}
