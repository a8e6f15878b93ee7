using System.Collections.Generic;
using HardwareInverter.DataTypes;
using HardwareInverter.Decoder.Parser;
using HardwareInverter.Interfaces;

namespace HardwareInverter.SunSpec.Definitions.Models;

/// <summary>
///     Defines an object to keep register model definitions.
/// </summary>
public interface ISunSpecModelDefinition
{
    /// <summary>
    ///     Gets the sun spec model ID. (e.g. 101)
    /// </summary>
    ushort ModelId { get; }

    IRegisterGroupingPointDataDefinition RegisterGroupingPointDataDefinition { get; }

    /// <summary>
    /// Returns null when the model defines no registers for the property.
    /// </summary>
    Dictionary<PropertyName, List<RegisterConfig>>? GetRegisterPropertyConfigs(
        ISunSpecRegisterProvider provider,
        PropertyName propertyName);

    /// <summary>
    /// Parser used for the model's repeating register groups.
    /// </summary>
    IRegisterGroupingDataParser RegisterGroupingDataParser { get; }
}
