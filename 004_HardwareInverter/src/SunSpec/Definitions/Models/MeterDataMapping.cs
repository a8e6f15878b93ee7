using System.Collections.Generic;

using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec.Definitions.Models
{
  /// <summary>
  /// SunSpec: Meter Data Mapping
  /// </summary>
  public sealed class MeterDataMapping : ValueMapping<PropertyName, SunSpecDataName>
  {
    /// <summary>
    /// <para>Instantiates SunSpec Meter Data Mapping</para>
    /// </summary>
    public MeterDataMapping() : base(new Dictionary<PropertyName, SunSpecDataName>()
    {
      { PropertyName.MeterAcCurrentL1, SunSpecDataName.AphA },
      { PropertyName.MeterAcCurrentL2, SunSpecDataName.AphB },
      { PropertyName.MeterAcCurrentL3, SunSpecDataName.AphC },
      { PropertyName.MeterAcRealPowerL1, SunSpecDataName.WphA },
      { PropertyName.MeterAcRealPowerL2, SunSpecDataName.WphB },
      { PropertyName.MeterAcRealPowerL3, SunSpecDataName.WphC },
    }, SunSpecDataName.None) { }
  }
}
