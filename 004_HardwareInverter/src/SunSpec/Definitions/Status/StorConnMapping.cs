using System.Collections.Generic;

using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec.Definitions.Status
{
  /// <summary>
  /// SunSpec: Storage Connection State to EM20 InverterStatus Map
  /// </summary>
  public class StorConnMapping : BitfieldMapping<SunSpecStorConnState, InverterStatus>
  {
    /// <summary>
    /// <para>Instantiates Storage Connection State Mapping</para>
    /// <para>Uses an ordered list of Storage Connection States mapped to EM20 Inverter Status</para>
    /// </summary>
    public StorConnMapping() : base(new List<KeyValuePair<SunSpecStorConnState, InverterStatus>>()
    {
      new(SunSpecStorConnState.Operating, InverterStatus.OperatingFeedIn),
      new(SunSpecStorConnState.Connected, InverterStatus.Available),
      new(SunSpecStorConnState.Available, InverterStatus.Available),
      new(SunSpecStorConnState.Test, InverterStatus.Available),
    }, InverterStatus.Unknown) { }
  }
}
