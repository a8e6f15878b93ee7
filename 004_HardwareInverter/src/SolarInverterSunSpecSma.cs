using ErrorHandler.Interfaces;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Helpers;
using HardwareInverter.DataTypes;
using HardwareInverter.Interfaces;
using log4net;
using UnitValues;

namespace HardwareInverter;

/// <summary>
/// SMA variant that never lets a failed AC power read leave a stale value: a failure is reported as
/// zero watts.
/// </summary>
public class SolarInverterSunSpecSma : SolarInverterSunSpec
{
    private readonly OneTimeLog _acPowerReadErrorLog;

    public SolarInverterSunSpecSma(InverterInitData inverterInitData, InverterInitSunSpecData inverterInitSunSpecData,
        IInverterErrorDelegate errorCallbackDelegates, ISunSpec sunSpec = null,
        ISunSpecRegisterProvider sunSpecRegisterProvider = null, IInverterPropertyProvider inverterPropertyProvider = null,
        IInverterPropertyReader inverterPropertyReader = null, IInverterStatusEvaluation inverterStatusEvaluation = null)
        : base(inverterInitData, inverterInitSunSpecData, errorCallbackDelegates, sunSpec,
            sunSpecRegisterProvider, inverterPropertyProvider, inverterPropertyReader, inverterStatusEvaluation)
    {
        // Create a new instance.
        _acPowerReadErrorLog = new OneTimeLog(Logger, OneTimeLog.LogLevel.Error, OneTimeLog.LogLevel.Debug);
    }

    /// <summary>
    ///     Read the AC power value from the inverter.
    /// </summary>
    /// <remarks>SMA inverters can sometimes report an invalid value, which is handled gracefully in this method.</remarks>
    protected override void ReadAcPower()
    {
        // Any read failure, including an invalid-value marker from the inverter, takes the zero
        // branch below.
        if (!InverterPropertyReader.TryReadProperty(PropertyName.AcPower, out float solarAcPower))
        {
            // According to the SunSpec spec, when accessing a SF register that has an unimplemented value or 
            // when a calculation error is encountered, the inverter will set the base type register to an
            // implementation-specific “invalid” value (e.g. Ah = NaN) and the other measurement point registers to
            // the matching implementation-specific “invalid” value, if applicable
            // (e.g. AN, AN, AN, AN, AN, AN). Client applications attempting to access these points must check for the
            // base point value as well as the scale factor value. If the base point is invalid, the value of the implemented
            // scaled points is undefined regardless of whether the individual points and SF are valid.
            solarAcPower = 0;
            // Logged at error level the first time, then at debug until a successful read resets
            // it, so a persistent fault does not flood the log.
            _acPowerReadErrorLog.Log("Failed get AC power, so it is set to default");
        }
        else
        {
            // Re-arms the one-time log so the next failure after a good read is reported at error
            // level again.
            _acPowerReadErrorLog.Reset();
        }
        SolarAcPower = solarAcPower;

        // Raised on every read, success or failure, so listeners also see the zero substitution.
        OnSolarAcPowerChanged(this, new PowerEventArgs(new Watt(SolarAcPower.Value)));
    }
}
