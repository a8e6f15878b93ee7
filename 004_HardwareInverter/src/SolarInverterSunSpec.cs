using System;
using HardwareInverter.DataTypes;
using UnitValues;
using ErrorHandler.Errors.Inverter;
using ErrorHandler.Interfaces;
using HardwareComponentsShared;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Helpers;
using HardwareInverter.Events;
using HardwareInverter.Interfaces;
using HardwareInverter.SunSpec;
using log4net;

namespace HardwareInverter;

/// <summary>
///     Provides a wrapper for the 'Victron/Fronius inverter'
/// </summary>
public class SolarInverterSunSpec : GenericInverterSunSpec, ISolarInverter
{
    private readonly OneTimeLog _acPowerReadErrorLog;
    private readonly OneTimeLog _acEnergyReadErrorLog;
    /// <summary>
    /// Protected so subclasses can set it; null until the first poll, and NaN after a failed read.
    /// </summary>
    protected float? SolarAcPower;

    /// <summary>
    ///     Initializes a new instance of the <see cref="SolarInverterSunSpec" /> class.
    /// </summary>
    /// <param name="inverterInitData">The initialize data.</param>
    /// <param name="inverterInitSunSpecData">The SunSpec initialize data.</param>
    /// <param name="errorCallbackDelegates">The error callback delegates.</param>
    /// <param name="sunSpec">The SunSpec.</param>
    /// <param name="sunSpecRegisterProvider">The SunSpec register provider.</param>
    /// <param name="inverterPropertyProvider">The inverter property provider.</param>
    /// <param name="inverterPropertyReader">The inverter property reader.</param>
    /// <param name="inverterStatusEvaluation">The inverter status evaluation.</param>
    public SolarInverterSunSpec(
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
    }

    #region Initialization

    /// <inheritdoc />
    protected override void ChildInitPropertyHandlers(PropertyName propertyName)
    {
        // Created lazily because it needs ReadRegisters and SunSpec from the base, which exist
        // only after construction.
        InverterPropertyReader ??= new InverterPropertyReader(
            InverterInitData.Slot, 
            ReadRegisters, 
            SunSpec, 
            InverterPropertyProvider);
        
        switch (propertyName)
        {
            case PropertyName.AcPower:
            case PropertyName.AcEnergy:
                // Prepare register into the queue
                InverterPropertyReader.AddProperty(propertyName);
                break;
        }
    }

    /// <inheritdoc />
    protected override void ChildInitRequiredProperties()
    {
        // AC power is required only when someone subscribed before initialization, yet it is
        // polled regardless.
        if (SolarAcPowerChanged != null)
        {
            RequiredProperties.Add(new SupportedProperty(PropertyName.AcPower));
        }
        if (SolarAcEnergyChanged != null)
        {
            RequiredProperties.Add(new SupportedProperty(PropertyName.AcEnergy));
        }
    }

    #endregion

    #region Poll

    /// <summary>
    ///     Sets up polling of the SolarInverter parameters if set up to be polled.
    /// </summary>
    protected override void SetupPolling()
    {
        Scheduler.Add(ReadAcPower, TimeSpan.FromSeconds(5));
        // The energy poll is registered only if a handler exists at setup time; later subscribers
        // receive nothing.
        if (SolarAcEnergyChanged != null)
        {
            Scheduler.Add(ReadAcEnergy, TimeSpan.FromSeconds(5));
        }

        base.SetupPolling();
    }

    /// <summary>
    ///     Solar AC power events.
    /// </summary>
    public event EventHandler<PowerEventArgs>? SolarAcPowerChanged;

    /// <summary>
    ///     Solar AC energy events.
    /// </summary>
    public event EventHandler<EnergyEventArgs>? SolarAcEnergyChanged;

    /// <summary>
    ///     Reads the inverter output AC power .
    /// </summary>
    protected virtual void ReadAcPower()
    {
        if (!InverterPropertyReader.TryReadProperty<float>(PropertyName.AcPower, out var acPower))
        {
            // NaN marks a failed read, and the status evaluation then reports Unknown.
            acPower = float.NaN;
            _acPowerReadErrorLog.Log("Failed get AC power, so it is set to default");
        }
        else
        {
            _acPowerReadErrorLog.Reset();
        }
        
        SolarAcPower = acPower;
        OnSolarAcPowerChanged(this, new PowerEventArgs(new Watt(SolarAcPower.Value)));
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
    
    #endregion

    /// <inheritdoc />
    protected override InverterStatus EvaluateInverterStatusCondition(bool? internalError, InverterStatus currentStatus)
    {
        var powerValue = SolarAcPower == null ? PowerValue.PowerNaN : new Watt((double)SolarAcPower);
        if (!InverterStatusEvaluation.EvaluateSolarStatus(out var status, internalError, powerValue, currentStatus))
        {
            Logger.Error($"Failed evaluating solar inverter status {currentStatus} and {powerValue}.");
            return InverterStatus.Unknown;
        }
            
        return status;
    }

    /// <summary>
    ///     Call this to have this event fired
    /// </summary>
    /// <param name="sender">The sender is a reference to the instance that has initiated the event</param>
    /// <param name="eventArgs">EventArgs contain added information that can be passed when the event is fired</param>
    protected void OnSolarAcPowerChanged(object? sender, PowerEventArgs eventArgs)
    {
        SolarAcPowerChanged?.Invoke(sender, eventArgs);
    }
}
