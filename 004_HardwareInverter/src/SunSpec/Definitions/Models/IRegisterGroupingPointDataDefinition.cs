/*
 * Names the data points holding a group's count and each group's ID.
 */
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec.Definitions.Models;

public interface IRegisterGroupingPointDataDefinition
{
    SunSpecDataName GroupCountDataName { get; set; }

    SunSpecDataName GroupPointIdDataName { get; set; }
}
