// ReSharper disable InconsistentNaming

namespace HardwareInverter.SunSpec.DataTypes;

/// <summary>
/// Connection state values 0 to 3, int-backed as the default underlying type.
/// </summary>
public enum SunSpecPvConnState
{
    Connected = 0,
    Available = 1,
    Operating = 2,
    Test = 3
}
