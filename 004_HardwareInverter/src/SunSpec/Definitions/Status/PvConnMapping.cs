using System.Collections.Generic;

using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec.Definitions.Status
{
  /// <summary>
  /// SunSpec: PV Connection State to EM20 InverterStatus Map
  /// </summary>
  public class PvConnMapping : BitfieldMapping<SunSpecPvConnState, InverterStatus>
  {
    /// <summary>
    /// <para>Instantiates PV Connection State Mapping</para>
    /// <para>Uses an ordered list of PV Connection States mapped to EM20 Inverter Status</para>
    /// </summary>
    public PvConnMapping() : base(new List<KeyValuePair<SunSpecPvConnState, InverterStatus>>()
    {
      new(SunSpecPvConnState.Operating, InverterStatus.OperatingFeedIn),
      new(SunSpecPvConnState.Available, InverterStatus.Available),
      new(SunSpecPvConnState.Connected, InverterStatus.Available),
      new(SunSpecPvConnState.Test, InverterStatus.Available),
    }, InverterStatus.Unknown) { }
  }
}
