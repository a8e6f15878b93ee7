using ErrorHandler.Interfaces;
using HardwareComponentsShared.Helpers;
using HardwareInverter.DataTypes;
using HardwareInverter.Interfaces;
using log4net;

namespace HardwareInverter;

/// <summary>
///     Hardware wrapper class for reading and control Sunspec battery inverter
/// </summary>
/// <seealso cref="HybridInverterSunSpec" />
public class HybridInverterSunSpecSma : HybridInverterSunSpec
{
    /// <summary>
    /// A separate logger from the base class, because the base field is private.
    /// </summary>
    private readonly OneTimeLog _acPowerReadErrorLog;

    /// <summary>
    ///     Initializes a new instance of the <see cref="HybridInverterSunSpecSma" /> class.
    /// </summary>
    /// <param name="inverterInitData">The initialize data.</param>
    /// <param name="inverterInitSunSpecData">The SunSpec initialize data.</param>
    /// <param name="errorCallbackDelegates">The error callback delegates.</param>
    /// <param name="sunSpec">The SunSpec.</param>
    /// <param name="sunSpecRegisterProvider">The SunSpec register provider.</param>
    /// <param name="inverterPropertyProvider">The inverter property provider.</param>
    /// <param name="inverterPropertyReader">The inverter property reader.</param>
    /// <param name="inverterStatusEvaluation">The inverter status evaluation.</param>
    public HybridInverterSunSpecSma(
        InverterInitData inverterInitData,
        InverterInitSunSpecData inverterInitSunSpecData,
        IInverterErrorDelegate errorCallbackDelegates,
        ISunSpec? sunSpec = null,
        ISunSpecRegisterProvider? sunSpecRegisterProvider = null,
        IInverterPropertyProvider? inverterPropertyProvider = null,
        IInverterPropertyReader? inverterPropertyReader = null,
        IInverterStatusEvaluation? inverterStatusEvaluation = null
    )
        : base(inverterInitData, inverterInitSunSpecData, errorCallbackDelegates, sunSpec, sunSpecRegisterProvider, inverterPropertyProvider, inverterPropertyReader, inverterStatusEvaluation)
    {
        _acPowerReadErrorLog = new OneTimeLog(Logger);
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

    /// <inheritdoc />
    protected override float? ReadAcPower()
    {
        // Unlike the base class, a failed read yields 0 instead of NaN, so the solar calculation
        // still runs and subtracts the battery power from zero.
        if (!InverterPropertyReader.TryReadProperty<float>(PropertyName.AcPower, out var acPower))
        {
            // in Sunspec spec "If the unit supports control of this parameter, 
            // it will take a FloatSF scale factor to indicate the units of the current DC output power, in range 0 to max design output power, at present settings. 
            // If the unit does not support control of this parameter, it will respond with SunSpec_NOT_IMPLEMENTED."
            // FloatSF type is not supported !!! For Sunspec spec there is ScaleFactor attribute but Sunspec SMA inverter doesn't use it.
            acPower = 0;
            _acPowerReadErrorLog.Log("Failed get AC power, so it is set to default");
        }
        else
        {
            _acPowerReadErrorLog.Reset();
        }

        return acPower;
    }
   #endregion
}
