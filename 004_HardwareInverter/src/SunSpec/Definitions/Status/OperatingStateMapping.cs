using System.Collections.Generic;

using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec.Definitions.Status
{
  /// <summary>
  /// SunSpec: Operating State to Inverter State Map
  /// </summary>
  public sealed class OperatingStateMapping : ValueMapping<SunSpecOperatingState, InverterStatus>
  {
    /// <summary>
    /// <para>Instantiates Operating State Mapping</para>
    /// <para>Maps Operating State to EM20 Inverter State</para>
    /// </summary>
    public OperatingStateMapping() : base(new Dictionary<SunSpecOperatingState, InverterStatus>()
    {
      { SunSpecOperatingState.Fault, InverterStatus.Fault },
      { SunSpecOperatingState.Starting, InverterStatus.Available },
      { SunSpecOperatingState.Throttled, InverterStatus.Available },
      { SunSpecOperatingState.ShuttingDown, InverterStatus.Available },
      { SunSpecOperatingState.Mppt, InverterStatus.Available },
      { SunSpecOperatingState.Sleeping, InverterStatus.Available },
      { SunSpecOperatingState.Off, InverterStatus.Available },
      { SunSpecOperatingState.Standby, InverterStatus.Available },
    }, InverterStatus.Unknown) { }
  }
}
