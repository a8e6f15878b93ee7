/*
 * Adapts the generic SunSpec handling to SolarEdge devices by wrapping another ISunSpec and
 * changing only what differs. Discovery and most register lookups pass straight to the wrapped
 * instance. For meter data, the decoders are rebuilt from the model definitions using a register
 * provider that swaps in SolarEdge-specific decoders. Battery data is described by a fixed
 * register block that needs no discovery. The wrapped instance's Provider is exposed unchanged, so
 * callers reading Provider see the original decoders, and the SolarEdge overrides reach only meter
 * data.
 */
namespace HardwareInverter.SunSpec
{
    using log4net;
    using System;
    using System.Collections.Generic;
    using HardwareInverter.DataTypes;
    using HardwareInverter.Decoder;
    using HardwareComponentsShared;
    using HardwareInverter.Extensions;
    using HardwareInverter.Interfaces;
    using HardwareInverter.SunSpec.DataTypes;
    using HardwareInverter.SunSpec.Provider;

    /// <summary>
    /// SolarEdge specific implementation of SunSpec.
    /// </summary>
    public class SolarEdgeSunSpec : ISunSpec
    {
        private readonly ISunSpec _defaultSunSpec;
        private readonly SolarEdgeRegisterProvider _solarEdgeRegisterProvider;
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SolarEdgeSunSpec).FullName);

        public ModbusIndividualAddress ClientId { get; }

        public SolarEdgeSunSpec(ModbusIndividualAddress clientId, ISunSpec sunSpec = null)
        {
            ClientId = clientId;
            // When none is passed, a new SunSpec for the same client is created, using this
            // class's logger.
            _defaultSunSpec = sunSpec ?? new SunSpec(clientId, Logger);
            // Must run after _defaultSunSpec is set, because Provider reads it; the wrapper falls
            // back to that provider for every data name it does not override.
            _solarEdgeRegisterProvider = new SolarEdgeRegisterProvider(Provider);
        }

        public bool Discovery(ushort startAddress, List<SupportedProperty> requiredProperties, ReadRegistersDelegate readRegisters)
        {
            return _defaultSunSpec.Discovery(startAddress, requiredProperties, readRegisters);
        }

        public bool TryGetRegister(PropertyName propertyName, out RegisterConfig registerConfig)
        {
            throw new System.NotImplementedException("NOT USED HERE...");
        }

        public List<SunSpecRegisterConfig> GetSunSpecRegisterConfig(PropertyName propertyName)
        {
            if (propertyName == PropertyName.MeterData)
            {
                // When the wrapped instance is SunSpec, these entries hold RegisterConfig copies
                // made by 'with', so replacing ValueDecoder below leaves the shared templates
                // untouched.
                List<SunSpecRegisterConfig> registerConfigs = _defaultSunSpec.GetSunSpecRegisterConfig(propertyName);

                foreach (SunSpecRegisterConfig sunSpecRegisterConfig in registerConfigs)
                {
                    // Each entry's decoder becomes a block decoder whose per-property register
                    // layout comes from the definition for that entry's model id. It is built with
                    // the SolarEdge provider, so the current and per-phase power points use the
                    // overriding decoders.
                    sunSpecRegisterConfig.RegisterConfig.ValueDecoder =
                        new RegisterBlockDecoder(SunSpecModelProvider
                            .Instance.GetModelDefinition(sunSpecRegisterConfig.ModelId)
                            ?.GetRegisterPropertyConfigs(_solarEdgeRegisterProvider, propertyName));
                }

                return new List<SunSpecRegisterConfig>(registerConfigs);
            }

            if (propertyName == PropertyName.BatteryData)
            {
                // Battery data bypasses discovered models: the block's absolute address and length
                // are fixed here, so it does not depend on discovery results, and ModelLength is
                // left unset.
                SunSpecRegisterConfig batteryModel = new SunSpecRegisterConfig()
                {
                    ModelId = 10000,
                    ClientId = ClientId,
                    DataName = SunSpecDataName.Model,
                    RegisterConfig = new RegisterConfig()
                    {
                        Address = 57716,
                        Size = 18,
                        DataType = RegisterDataType.Block,
                        ValueDecoder = new RegisterBlockDecoder(new Dictionary<PropertyName, List<RegisterConfig>>()
                        {
                            {
                                PropertyName.DcPower, new List<RegisterConfig>()
                                {
                                    new RegisterConfig()
                                    {
                                        // Offsets inside the block are relative to its start: DC
                                        // power occupies the first two registers and state of
                                        // charge registers 16–17, both read as Float32. DC power's
                                        // extra argument converts each decoded value to float and
                                        // passes it through InvertValue.
                                        Address = 0,
                                        Size = 2,
                                        DataName = SunSpecDataName.DCW,
                                        DataType = RegisterDataType.Float32,
                                        // SolarEdge returns power values flipped!
                                        ValueDecoder = new Float32Decoder(
                                            new ushort[] { ushort.MaxValue, ushort.MaxValue - 128 },
                                            o => Convert.ToSingle(o).InvertValue())
                                    }
                                }
                            },
                            {
                                PropertyName.StateOfCharge, new List<RegisterConfig>()
                                {
                                    new RegisterConfig()
                                    {
                                        Address = 16,
                                        Size = 2,
                                        DataName = SunSpecDataName.SoC,
                                        DataType = RegisterDataType.Float32,
                                        // SunSpec Float32 not_implemented is ushort.MaxValue, ushort.MaxValue - 128
                                        ValueDecoder = new Float32Decoder(
                                            new ushort[] { ushort.MaxValue, ushort.MaxValue - 128 }
                                            )
                                    }
                                }
                            }
                        })
                    }
                };

                return new List<SunSpecRegisterConfig>()
                {
                    batteryModel
                };
            }

            return _defaultSunSpec.GetSunSpecRegisterConfig(propertyName);
        }

        public ISunSpecRegisterProvider Provider => _defaultSunSpec.Provider;

        /// <summary>
        /// Wraps the original register provider and overrides the decoders for a few data names.
        /// Every other name goes to the wrapped provider, and a null wrapped provider yields a null
        /// decoder.
        /// </summary>
        private class SolarEdgeRegisterProvider : ISunSpecRegisterProvider
        {
            private readonly ISunSpecRegisterProvider _provider;

            public SolarEdgeRegisterProvider(ISunSpecRegisterProvider originalProvider)
            {
                _provider = originalProvider;
            }

            public Dictionary<PropertyName, List<SunSpecRegisterConfig>> RegisterTemplateDefinition
            {
                get => throw new System.NotImplementedException();
                set => throw new System.NotImplementedException();
            }

            public IRegisterValueDecoder GetValueDecoder(SunSpecDataName sunSpecDataName,
                System.Func<object, object> convertResultValueFunc = null)
            {
                // For the overridden names the caller's convertResultValueFunc is not used: ACW_SF
                // and the per-phase power points always invert, and the per-phase currents get no
                // conversion function.
                return sunSpecDataName switch
                {
                    // Invalid because SunSpec register address+descrption mismatch
                    SunSpecDataName.A_SF => new ScaleFactorPointDecoder(SunSpecDataName.A_SF),
                    SunSpecDataName.AphA => new RegisterValueDecoder(new ushort[] { 32704, ushort.MinValue }),
                    SunSpecDataName.AphB => new RegisterValueDecoder(new ushort[] { 32704, ushort.MinValue }),
                    SunSpecDataName.AphC => new RegisterValueDecoder(new ushort[] { 32704, ushort.MinValue }),
                    // SolarEdge returns power values flipped!
                    SunSpecDataName.ACW_SF => new ScaleFactorPointDecoder(sunSpecDataName, null,
                        o => Convert.ToSingle(o).InvertValue()),
                    // SunSpec predefined "Not Implemented" values according to https://sunspec.org/wp-content/uploads/2015/06/SunSpec-Information-Models-12041.zip -> DER-WistRoll-Tool-v13b.xlsx, the list is only as long as needed! 
                    SunSpecDataName.WphA => new RegisterValueDecoder(new ushort[] { 32704, ushort.MinValue }, null, o => Convert.ToSingle(o).InvertValue()),
                    SunSpecDataName.WphB => new RegisterValueDecoder(new ushort[] { 32704, ushort.MinValue }, null, o => Convert.ToSingle(o).InvertValue()),
                    SunSpecDataName.WphC => new RegisterValueDecoder(new ushort[] { 32704, ushort.MinValue }, null, o => Convert.ToSingle(o).InvertValue()),
                    // Default (fallback)
                    _ => _provider?.GetValueDecoder(sunSpecDataName, convertResultValueFunc)
                };
            }
        }
    }
}
