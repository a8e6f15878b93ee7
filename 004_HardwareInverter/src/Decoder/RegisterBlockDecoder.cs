/*
 * Two block-level decoders that turn a run of registers into a set of named values.
 * RegisterBlockDecoder hands the whole array to an IRegisterDataParser and returns the resulting
 * PropertyBlockData. When no parser is injected, one is built from the property register configs.
 * RegisterGroupDecoder instead walks its own RegisterConfig list, slices each point out by address
 * and size, and decodes it through that config. It gathers the successes into a RegisterBlockData.
 * Both accept only their own result type for T and report failure as false with a default result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HardwareInverter.DataTypes;
using HardwareInverter.Decoder.Parser;
using log4net;

namespace HardwareInverter.Decoder
{
    /// <summary>
    /// Register block decoder.
    /// </summary>
    public class RegisterBlockDecoder : RegisterValueDecoder
    {
        private readonly IRegisterDataParser _registerDataParser;

        public RegisterBlockDecoder(Dictionary<PropertyName, List<RegisterConfig>> registerConfigs,
            ushort[] invalidRegisterValue = null, IRegisterDataParser registerDataParser = null, 
            IRegisterGroupingDataParser registerGroupingDataParser = null)
            : base(invalidRegisterValue)
        {
            // An injected parser takes precedence. The register configs and grouping parser are
            // used only to build the default parser.
            _registerDataParser = registerDataParser ?? new RegisterDataParser(registerConfigs, registerGroupingDataParser, Logger);
        }

        public override bool TryParseValue<T>(ushort[] registerValues, out T retValue, RegisterConfig pointConfig)
        {
            retValue = default;
            if (typeof(T) != typeof(PropertyBlockData))
            {
                Logger.Error("Invalid register value type.");
                return false;
            }
            try
            {
                // A false from the parser falls through to the final return false without any log
                // entry.
                if (_registerDataParser.ParsePropertyBlockData(registerValues, out PropertyBlockData registerBlockData))
                {
                    retValue = (T)(object)registerBlockData;
                    return true;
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

    /// <summary>
    /// Register group decoder.
    /// </summary>
    public class RegisterGroupDecoder : RegisterValueDecoder
    {
        private readonly List<RegisterConfig> _registerConfigs;
        private SunSpec.Definitions.Models.IRegisterGroupingPointDataDefinition _registerGroupingPointDataDefinition;

        public RegisterGroupDecoder(List<RegisterConfig> registerConfigs = null, ushort[] invalidRegisterValue = null,
            SunSpec.Definitions.Models.IRegisterGroupingPointDataDefinition registerGroupingPointDataDefinition = null) : base(invalidRegisterValue)
        {
            _registerConfigs = registerConfigs;
            _registerGroupingPointDataDefinition = registerGroupingPointDataDefinition;
        }

        public override bool TryParseValue<T>(ushort[] registerValues, out T retValue, RegisterConfig pointConfig)
        {
            retValue = default;
            try
            {
                if (typeof(T) != typeof(RegisterBlockData))
                {
                    Logger.Error("Invalid register value type.");
                    return false;
                }

                // Without a config list, this decoder always returns false.
                if (_registerConfigs != null)
                {
                    var registerBlockData = new RegisterBlockData();
                    foreach (var config in _registerConfigs)
                    {
                        // Address is an offset into registerValues, not an absolute register
                        // number. For example, Address 4 with Size 2 takes registerValues[4] and
                        // [5]. Slicing past the end yields a shorter or empty array, which is
                        // passed on as is.
                        var valueRegisters = registerValues.Skip(config.Address).Take(config.Size).ToArray();
                        // Points that fail to parse are skipped, so the returned block can be
                        // partial.
                        if (config.TryParsePoint(valueRegisters, out object value))
                        {
                            registerBlockData.AddData(config.DataName, value, config.DataType);
                        }
                    }

                    // A block in which every point failed counts as failure.
                    if (registerBlockData.BlockDataDict.Count > 0)
                    {
                        retValue = (T)(object)registerBlockData;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Parse group data failed exception: ", ex);
                return false;
            }

            return false;
        }
    }
}
