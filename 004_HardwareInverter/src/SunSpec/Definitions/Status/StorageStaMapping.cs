using System.Collections.Generic;

using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec.Definitions.Status
{
  /// <summary>
  /// SunSpec: Battery Status Mapping to EM20 InverterStatus
  /// </summary>
  public class StorageStaMapping : ValueMapping<SunSpecStorageSta, InverterStatus>
  {
    /// <summary>
    /// <para>Instantiates SunSpec Battery Status Mapping</para>
    /// <para>Maps SunSpec Battery Status to EM20 Inverter Status</para>
    /// </summary>
    public StorageStaMapping() : base(new Dictionary<SunSpecStorageSta, InverterStatus>()
    {
      { SunSpecStorageSta.Ok, InverterStatus.Available },
      { SunSpecStorageSta.Warning, InverterStatus.Available },
      { SunSpecStorageSta.Error, InverterStatus.Fault },
    }, InverterStatus.Unknown) { }
  }
}
