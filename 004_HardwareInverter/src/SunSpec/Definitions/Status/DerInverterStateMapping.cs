using System.Collections.Generic;

using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec.Definitions.Status
{
  /// <summary>
  /// SunSpec: DER Inverter State to EM20 InverterStatus Map
  /// </summary>
  public class DerInverterStateMapping : ValueMapping<SunSpecDerInverterState, InverterStatus>
  {
    /// <summary>
    /// <para>Instantiate SunSpec DER Inverter State Mapping</para>
    /// <para>Maps SunSpec DER Inverter State to EM20 Inverter Status</para>
    /// </summary>
    public DerInverterStateMapping() : base(new Dictionary<SunSpecDerInverterState, InverterStatus>()
    {
      { SunSpecDerInverterState.Fault, InverterStatus.Fault },
      { SunSpecDerInverterState.Starting, InverterStatus.Available },
      { SunSpecDerInverterState.Running, InverterStatus.Available },
      { SunSpecDerInverterState.Sleeping, InverterStatus.Available },
      { SunSpecDerInverterState.Throttled, InverterStatus.Available },
      { SunSpecDerInverterState.ShuttingDown, InverterStatus.Available },
      { SunSpecDerInverterState.Off, InverterStatus.Available },
      { SunSpecDerInverterState.Standby, InverterStatus.Available },
    }, InverterStatus.Unknown) { }
  }
}
