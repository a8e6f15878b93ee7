/*
 * Decodes a run of equally sized register groups that follow one another from a Grouping point's
 * address. The count of groups is read from a point already decoded into the same block. Each
 * group is decoded by the point's own config into a RegisterBlockData, and the groups that succeed
 * are stored under the Grouping name.
 */
using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.Definitions.Models;
using log4net;
using System.Linq;

namespace HardwareInverter.Decoder.Parser
{
    public class RegisterGroupingDataParser : IRegisterGroupingDataParser
    {
        public IRegisterGroupingPointDataDefinition RegisterGroupingPointDataDefinition { get; init; }
        private ILog Logger { get; }
        public RegisterGroupingDataParser(IRegisterGroupingPointDataDefinition? registerGroupingPointDataDefinition, ILog? logger = null)
        {
            RegisterGroupingPointDataDefinition = registerGroupingPointDataDefinition ?? new RegisterGroupingPointDataDefinition();
            Logger = logger ?? LogManager.GetLogger(GetType().FullName!);
        }
        public bool ParseGroupingRegisterBlockData(ushort[] registerValues, RegisterConfig groupPoint, ref RegisterBlockData registerBlockData)
        {
            // With no count data name defined, the count falls back to the number of entries
            // already in the block.
            var groupCount = (ushort) registerBlockData.BlockDataDict.Count;
            if (RegisterGroupingPointDataDefinition.GroupCountDataName != default)
            {
                if (!registerBlockData.BlockDataDict.TryGetValue(RegisterGroupingPointDataDefinition.GroupCountDataName, out var blockData))
                {
                    Logger.Error($"Missing SunSpec group count entry.");
                    return false;
                }

                // A count point stored with any type other than Uint16 gives a count of 0, so no
                // group is parsed and the method returns false.
                groupCount = blockData.DataType == RegisterDataType.Uint16 ? (ushort)blockData.Data : (ushort)0;
            }
                
            var registerGroupData = new RegisterGroupData();

            for (ushort n = 0; n < groupCount; n++)
            {
                // With Address 100, Size 10 and n = 2, this group starts at register 120 and spans
                // registers 120 to 129.
                var pos = groupPoint.Address + groupPoint.Size * n;
                var registerArray = registerValues.Skip(pos).Take(groupPoint.Size).ToArray();
                if (!groupPoint.TryParsePoint(registerArray, out RegisterBlockData groupData))
                {
                    Logger.Debug($"Parse register point {groupPoint.DataName} at address {groupPoint.Address} failed.");
                }
                else
                {
                    // A group that fails to parse is skipped, so stored indices can have gaps, and
                    // its index still counts toward groupCount.
                    registerGroupData.AddData(n, groupData);
                }
            }

            if (registerGroupData.GroupDataDict.Count > 0)
            {
                // Nothing is added when every group failed, so a block never holds an empty
                // Grouping entry.
                registerBlockData.AddData(groupPoint.DataName, registerGroupData, groupPoint.DataType);
                return true;
            }
            return false;
        }
    }
}
