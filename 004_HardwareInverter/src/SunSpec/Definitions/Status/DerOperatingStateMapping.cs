using System.Collections.Generic;

using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec.Definitions.Status
{
  /// <summary>
  /// SunSpec: DER Operating State to EM20 Inverter Status Map
  /// </summary>
  public class DerOperatingStateMapping : ValueMapping<SunSpecDerOperatingState, InverterStatus>
  {
    /// <summary>
    /// <para>Instantiates SunSpec DER Operating State Mapping</para>
    /// <para>Maps SunSpec DER Operating State to EM20 Inverter Status</para>
    /// </summary>
    public DerOperatingStateMapping() : base(new Dictionary<SunSpecDerOperatingState, InverterStatus>()
    {
      { SunSpecDerOperatingState.Off, InverterStatus.Available },
      { SunSpecDerOperatingState.On, InverterStatus.Available },
    }, InverterStatus.Unknown) { }
  }
}
