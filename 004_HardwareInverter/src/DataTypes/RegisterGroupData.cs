/*
 * Holds repeated register blocks keyed by group index and finds one by a text match on a named
 * string field. AddData fills the dictionary, GetGroupDataIndex scans it through SearchGroupData,
 * and GetGroupData fetches a block by the returned index.
 */
using System.Collections.Generic;
using System.Linq;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.DataTypes;

public class RegisterGroupData
{
    public Dictionary<ushort, RegisterBlockData> GroupDataDict { get; } = new();

    public void AddData(
        ushort groupIndex,
        RegisterBlockData groupData)
    {
        // Dictionary.Add throws on a repeated groupIndex, so each index is stored once.
        GroupDataDict.Add(groupIndex, groupData);
    }

    public ushort? GetGroupDataIndex(
        SunSpecDataName name,
        string searchValue)
    {
        // Yields the first key, in dictionary enumeration order, whose block passes
        // SearchGroupData; an empty dictionary or no match gives null.
        foreach (var (key, _) in GroupDataDict.Select(
                     (registerBlockData) => (
                         registerBlockData,
                         blockData: SearchGroupData(
                             registerBlockData.Value,
                             name,
                             searchValue))).Where((o) => o.blockData != null)
                     .Select((o) => o.registerBlockData))
            return key;

        return null;
    }

    public RegisterBlockData? GetGroupData(
        ushort index)
    {
        if (GroupDataDict.TryGetValue(
                index,
                out var retValue))
            return retValue;

        return null;
    }

    private RegisterBlockData? SearchGroupData(
        RegisterBlockData groupData,
        SunSpecDataName name,
        string searchValue)
    {
        // Only entries keyed by name and typed String count, and Contains is a case-sensitive
        // substring test, so a searchValue of "AB" matches "XAB1".
        if (!groupData.BlockDataDict.Where(
                     (blockData) => blockData.Key == name)
                 .Where(
                     (blockData) => blockData.Value.DataType ==
                         RegisterDataType.String)
                 .Any((blockData) => blockData.Value.Data.ToString()
                    .Contains(searchValue)))
            return null;

        return groupData;
    }
}
