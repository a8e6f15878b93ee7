/*
 * Groups a meter's current and power readings into one value.
 */
using UnitValues;

namespace HardwareInverter.DataTypes;

public struct MeterData
{
    public MeterDataCurrent Current;
    public MeterDataPower Power;
}
