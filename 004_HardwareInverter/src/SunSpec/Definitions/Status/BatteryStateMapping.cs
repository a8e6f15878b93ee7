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
      { SunSpecBatteryState.Offline, InverterStatus.Available },
      { SunSpecBatteryState.Standby, InverterStatus.Available },
      { SunSpecBatteryState.Init, InverterStatus.Available },
      { SunSpecBatteryState.Charge, InverterStatus.Available },
      { SunSpecBatteryState.Discharge, InverterStatus.Available },
      { SunSpecBatteryState.Idle, InverterStatus.Available },
    }, InverterStatus.Unknown) { }
  }
}
