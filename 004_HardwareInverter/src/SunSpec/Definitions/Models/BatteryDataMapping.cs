using System.Collections.Generic;

using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec.Definitions.Models
{
  /// <summary>
  /// SunSpec: Battery Data Mapping
  /// </summary>
  public sealed class BatteryDataMapping : ValueMapping<PropertyName, SunSpecDataName>
  {
    /// <summary>
    /// <para>Instantiates SunSpec Battery Data Mapping</para>
    /// </summary>
    public BatteryDataMapping() : base(new Dictionary<PropertyName, SunSpecDataName>()
    {
      { PropertyName.DcPower, SunSpecDataName.DCW },
      { PropertyName.StateOfCharge, SunSpecDataName.SoC },
    }, SunSpecDataName.None) { }
  }
}
