/*
 * Holds decoded register data in three layers. BlockData pairs a decoded value with its register
 * data type. RegisterBlockData maps data names to such values, and its Grouping entry can hold a
 * RegisterGroupData whose repeated groups are each a RegisterBlockData of their own.
 * PropertyBlockData maps each property to one RegisterBlockData. GetDataFromGroup finds the group
 * whose identifying point equals a search string, then reads a typed point from that group.
 */
using HardwareInverter.SunSpec.DataTypes;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HardwareInverter.DataTypes
{
    public class BlockData
    {
        public BlockData(object data, RegisterDataType dataType)
        {
            Data = data;
            DataType = dataType;
        }
        public object Data { set; get; }
        public RegisterDataType DataType { set; get; }
    }

    public class RegisterBlockData
    {
        /// <summary>
        /// Keys are unique, so a block has at most one Grouping entry, and any repeated structure
        /// sits inside it.
        /// </summary>
        public Dictionary<SunSpecDataName, BlockData> BlockDataDict { get; } = new();
        public void AddData(SunSpecDataName name, object data, RegisterDataType dataType)
        {
            AddData(name, new BlockData(data, dataType));
        }
        public void AddData(SunSpecDataName name, BlockData data)
        {
            // Dictionary.Add throws ArgumentException on a name that is already present, so each
            // data name can be added only once per block.
            BlockDataDict.Add(name, data);
        }

        public ushort? GetGroupDataIndex(SunSpecDataName name, string searchValue)
        {
            // Only a Grouping entry stored with type Group is searched. The query is lazy, so the
            // loop below returns the first non-null index without evaluating further entries.
            var foundIndexItems = BlockDataDict
                    .Where((element) => element.Key == SunSpecDataName.Grouping && element.Value.DataType == RegisterDataType.Group)
                    .Select((element) => (RegisterGroupData)element.Value.Data)
                    .Select((groupData) => groupData.GetGroupDataIndex(name, searchValue))
                    .Where((foundIndex) => foundIndex != null)
                ;
            foreach (var foundIndex in foundIndexItems)
            {
                return foundIndex;
            }

            return null;
        }

        public RegisterBlockData? GetGroupData(ushort index)
        {
            foreach (var element in BlockDataDict)
            {
                if (element.Key == SunSpecDataName.Grouping && element.Value.DataType == RegisterDataType.Group)
                {
                    // The property pattern skips a null result and keeps looking at the remaining
                    // entries.
                    if (((RegisterGroupData)element.Value.Data).GetGroupData(index) is { } groupBlockData)
                    {
                        return groupBlockData;
                    }
                }
            }

            return null;
        }
        public bool GetDataFromBlock<T>(SunSpecDataName searchDataName, out T retValue, ILog? logger = null) where T : struct
        {
            retValue = default;
            if (!BlockDataDict.TryGetValue(searchDataName, out var data))
                return false;

            if (data != null && data.Data != null)
            {
                try
                {
                    // Convert.ChangeType goes through IConvertible, so a stored ushort 230 read as
                    // int gives 230. A value that is out of range or not convertible throws, is
                    // logged, and the method returns false with retValue left at default.
                    retValue = (T)Convert.ChangeType(data.Data, typeof(T));
                    return true;
                }
                catch (Exception ex)
                {
                    logger?.Error($"Failed convert data point value: ", ex);
                }
            }

            return false;
        }

        /// <summary>
        /// For example, this finds the group whose groupPointIdDataName point equals searchIdValue,
        /// then reads searchDataName from that same group. It returns false when no group matches,
        /// when the point is missing, or when the lookup throws.
        /// </summary>
        public bool GetDataFromGroup<T>(SunSpecDataName groupPointIdDataName, string searchIdValue, SunSpecDataName searchDataName, out T? retValue, ILog? logger = null) where T : struct
        {
            retValue = default;
            try
            {
                var groupData = GetGroupDataById(groupPointIdDataName, searchIdValue);
                if (groupData != null)
                {
                    if (groupData.GetDataFromBlock<T>(searchDataName, out var tempRetValue, logger))
                    {
                        retValue = tempRetValue;
                        return true;
                    }
                    
                    logger?.Debug($"No data exists for {searchDataName:G}");
                }
            }
            catch (Exception ex)
            {
                logger?.Error($"Failed get group data {searchDataName:G}", ex);
            }
            return false;
        }

        private RegisterBlockData? GetGroupDataById(SunSpecDataName nameId, string searchValue)
        {
            var groupPointIndex = GetGroupDataIndex(nameId, searchValue);
            // The lookup by index may still give null, and GetDataFromGroup checks for that.
            return groupPointIndex == null ? null : GetGroupData((ushort)groupPointIndex)!;
        }
    }

    public class PropertyBlockData
    {
        public Dictionary<PropertyName, RegisterBlockData> PropertyBlockDataDict { get; } = new();
        public void AddData(PropertyName propertyName, SunSpecDataName name, object data, RegisterDataType dataType)
        {
            var blockData = new RegisterBlockData();
            blockData.AddData(name, new BlockData(data, dataType));
            AddData(propertyName, blockData);
        }

        public void AddData(PropertyName propertyName, RegisterBlockData data)
        {
            // Add throws on a duplicate property name, so a property can be stored only once.
            PropertyBlockDataDict.Add(propertyName, data);
        }
    }
}
