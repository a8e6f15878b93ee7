/*
 * Parses repeated register groups using a point definition; the block is passed by ref and
 * nullable, so the parser can create it when null or replace it.
 */
using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.Definitions.Models;

namespace HardwareInverter.Decoder.Parser;

public interface IRegisterGroupingDataParser
{
    /// <summary>
    ///     Gets the group point register mapping definition.
    /// </summary>
    IRegisterGroupingPointDataDefinition RegisterGroupingPointDataDefinition { get; init; }

    bool ParseGroupingRegisterBlockData(
        ushort[] registerValues,
        RegisterConfig groupPoint,
        ref RegisterBlockData? registerBlockData);
}
