/*
 * Turns one flat array of raw register values into PropertyBlockData, walking a list of register
 * configs for each property. A plain point is sliced from the array by its Address and Size and
 * decoded by its own config. A Grouping point is handed to the grouping parser. Failures on single
 * points are logged at Debug and skipped. A property that yields no entries is left out.
 */
using HardwareInverter.DataTypes;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HardwareInverter.Decoder.Parser
{
    public class RegisterDataParser : IRegisterDataParser
    {
        private ILog Logger { get; }
        /// <summary>
        /// Each list entry gives Address, Size, DataName and DataType. Address is an index into the
        /// array passed to ParsePropertyBlockData.
        /// </summary>
        private readonly Dictionary<PropertyName, List<RegisterConfig>?> _registerConfigs;
        private readonly IRegisterGroupingDataParser _registerGroupingDataParser;
        public RegisterDataParser(Dictionary<PropertyName, List<RegisterConfig>?> registerConfigs, IRegisterGroupingDataParser registerGroupingDataParser, ILog? logger = null)
        {
            Logger = logger ?? LogManager.GetLogger(GetType().FullName!);
            _registerConfigs = registerConfigs;
            // When no parser is passed in, one is built with the default grouping definition.
            _registerGroupingDataParser = registerGroupingDataParser ?? new RegisterGroupingDataParser(null);
        }

        public bool ParsePropertyBlockData(ushort[] registerValues, out PropertyBlockData propertyBlockData)
        {
            propertyBlockData = new ();

            try
            {
                if (_registerConfigs != null)
                {
                    foreach (var registerConfig in _registerConfigs)
                    {
                        // A false result can still come with entries, when an exception ends
                        // parsing after some points were added. Those entries are kept by the
                        // check below.
                        if( !ParseRegisterBlockData(registerValues, registerConfig.Value!, out var registerBlockData) )
                        {
                            Logger.Debug($"Parse register block data failed for property name = {registerConfig.Key}");
                        }

                        if ( registerBlockData.BlockDataDict.Count > 0 ) 
                        {
                            propertyBlockData.AddData(registerConfig.Key, registerBlockData);
                        }
                    }
                    // True only when at least one property produced at least one entry.
                    return propertyBlockData.PropertyBlockDataDict.Count > 0;
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Parse block data failed exception: ", ex);
                return false;
            }

            return false;
        }

        private bool ParseRegisterBlockData(ushort[] registerValues, List<RegisterConfig> registerConfigList, out RegisterBlockData registerBlockData)
        {
            registerBlockData = new();

            try
            {
                if (registerValues != null)
                {
                    foreach (var register in registerConfigList)
                    {
                        // Order in the list matters: the grouping parser reads the group count
                        // from entries already added to this block, so that count point must come
                        // before the Grouping point.
                        if (register.DataName == SunSpec.DataTypes.SunSpecDataName.Grouping)
                        {
                            if (!_registerGroupingDataParser.ParseGroupingRegisterBlockData(registerValues, register, ref registerBlockData))
                            {
                                Logger.Debug($"Parse register group {register.DataName} at address {register.Address} failed.");
                            }
                        }
                        else
                        {
                            // Address 40 with Size 2 takes registers 40 and 41. A range past the
                            // end of the array yields a shorter or empty slice rather than
                            // throwing.
                            var registerArray = registerValues.Skip(register.Address).Take(register.Size).ToArray();
                            if (!register.TryParsePoint(registerArray, out object data))
                            {
                                Logger.Debug($"Parse register point {register.DataName} at address {register.Address} failed.");
                            }
                            else
                            {
                                // A repeated DataName throws inside AddData. The catch below then
                                // ends parsing for this property and returns false.
                                registerBlockData.AddData(register.DataName, data, register.DataType);
                            }
                        }
                    }

                    return registerBlockData.BlockDataDict.Count > 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Parse block data failed exception: ", ex);
                return false;
            }

            return false;
        }
    }
}
