/*
 * Names each readable inverter, battery and meter property, including per-phase meter currents and
 * powers, used as lookup keys.
 */
namespace HardwareInverter.DataTypes;

public enum PropertyName
{
    FirmwareVersion,
    SerialNumber,
    Event,
    InverterStatus,
    AcPower,
    AcEnergy,
    BatteryEvent,
    BatteryStatus,
    BatteryData,
    DcPower,
    StateOfCharge,
    MeterData,
    MeterAcCurrentL1,
    MeterAcCurrentL2,
    MeterAcCurrentL3,
    MeterAcRealPowerL1,
    MeterAcRealPowerL2,
    MeterAcRealPowerL3
}
