// ReSharper disable IdentifierTypo

// ReSharper disable InconsistentNaming

namespace HardwareInverter.SunSpec.DataTypes;

/// <summary>
/// Several names share a value, such as W with DCW or SoC with ChaState, so they are
/// interchangeable as keys and a switch cannot list both.
/// </summary>
public enum SunSpecDataName
{
    None,

    /// <summary>
    ///     The firmware version.
    /// </summary>
    FirmwareVersion,

    /// <summary>
    ///     The serial number.
    /// </summary>
    SerialNumber,

    OperatingState,
    DerInverterState,

    /// <summary>
    ///     Indicates the error state of the inverter.
    /// </summary>
    Event1,
    DerAlarm,
    AcPowerIntSf,
    AcPowerFloat,
    AcEnergyAccSf,
    AcEnergyFloat,
    BatteryState,
    StorageSta,
    Model,
    Grouping,
    /// <summary>
    /// From here on the numbers are set explicitly; reordering the entries above shifts the
    /// implicit values.
    /// </summary>
    DCA_SF = 15,
    DCV_SF = 16,
    DCW_SF = 17,
    W_SF = 17,
    DCWH_SF = 18,
    DCA = 19,
    DCV = 20,
    DCW = 21,
    W = 21,
    DCWH = 22,
    N = 23,
    ID = 24,
    IDStr = 25,
    SoC = 26,
    ChaState = 26,
    SoC_SF = 27,
    ChaState_SF = 27,
    AphA = 28,
    AphB = 29,
    AphC = 30,
    A_SF = 31,
    WphA = 32,
    WphB = 33,
    WphC = 34,
    ACW_SF = 35,
    Metering_GridMs_W_phsA = 36,
    Metering_GridMs_W_phsB = 37,
    Metering_GridMs_W_phsC = 38,
    CurBatCha = 39
}
