/*
 * Holds two SunSpec data names as a record, so two instances with equal names compare equal by
 * value.
 */
namespace HardwareInverter.SunSpec.Definitions.Models;

using HardwareInverter.SunSpec.DataTypes;
using HardwareInverter.SunSpec.Definitions.Models;

public record RegisterGroupingPointDataDefinition : IRegisterGroupingPointDataDefinition
{
    /// <summary>
    /// Both properties have public setters, so instances can be changed after construction.
    /// </summary>
    public SunSpecDataName GroupCountDataName { get; set; }

    public SunSpecDataName GroupPointIdDataName { get; set; }
}
