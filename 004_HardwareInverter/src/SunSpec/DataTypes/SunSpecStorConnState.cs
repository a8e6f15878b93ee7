// ReSharper disable InconsistentNaming

namespace HardwareInverter.SunSpec.DataTypes;

/// <summary>
/// Storage connection state values 0 to 3, int-backed.
/// </summary>
public enum SunSpecStorConnState
{
    Connected = 0,
    Available = 1,
    Operating = 2,
    Test = 3
}
