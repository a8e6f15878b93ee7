using System.Collections.Generic;

using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec.Definitions.Status
{
  /// <summary>
  /// SunSpec: Battery State to EM20 InverterStatus Map
  /// </summary>
  public sealed class BatteryStateMapping : ValueMapping<SunSpecBatteryState, InverterStatus>
  {
    /// <summary>
    /// <para>Instantiates Battery State Mapping</para>
    /// <para>Maps Battery State to EM20 InverterStatus</para>
    /// </summary>
    public BatteryStateMapping() : base(new Dictionary<SunSpecBatteryState, InverterStatus>()
    {
      { SunSpecBatteryState.Fault, InverterStatus.Fault },
      { SunSpecBatteryState.Disconnected, InverterStatus.Available },
      { SunSpecBatteryState.Standby, InverterStatus.Available },
      { SunSpecBatteryState.Initializing, InverterStatus.Available },
      { SunSpecBatteryState.Connected, InverterStatus.Available },
      { SunSpecBatteryState.SocProtection, InverterStatus.Available },
      { SunSpecBatteryState.Suspending, InverterStatus.Available },
    }, InverterStatus.Unknown) { }
  }
}
