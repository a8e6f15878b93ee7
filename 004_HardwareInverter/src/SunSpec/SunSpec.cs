/*
 * Finds the SunSpec models a Modbus device exposes and turns template register definitions into
 * absolute register addresses for that device. Discovery must run first: it checks the SunS
 * marker, walks the chain of model headers starting just after it, and records each model's start
 * address and length in _models. TryGetRegister and GetSunSpecRegisterConfig then look up a
 * property's templates in the register provider and keep only those whose model was found. Through
 * GetRegisterForModel they add the model's start address to each template offset. For a known
 * property, if no Discovery has found its models, they return false or an empty list.
 */
namespace HardwareInverter.SunSpec
{
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using HardwareInverter.DataTypes;
    using HardwareComponentsShared;
    using HardwareInverter.Decoder;
    using HardwareInverter.Interfaces;
    using HardwareInverter.SunSpec.DataTypes;
    using HardwareInverter.SunSpec.Provider;

    /// <summary>
    /// Generic SunSpec specification implementation.
    /// </summary>
    public class SunSpec : ISunSpec
    {
        private readonly ILog _logger;
        private readonly ISunSpecRegisterProvider _sunSpecRegisterProvider;
        /// <summary>
        /// Maps each model id to every (start address, length) pair where that model appeared, in
        /// discovery order; only the first pair is used for address lookups.
        /// </summary>
        private readonly Dictionary<ushort, List<Tuple<ushort, ushort>>> _models =
            new Dictionary<ushort, List<Tuple<ushort, ushort>>>();

        public ISunSpecRegisterProvider Provider => _sunSpecRegisterProvider;
        public ModbusIndividualAddress ClientId { get; }

        public SunSpec(ModbusIndividualAddress clientId, ILog logger, ISunSpecRegisterProvider sunSpecRegisterProvider = null)
        {
            ClientId = clientId;
            _logger = logger;
            // Falls back to the shared SunSpecRegisterProvider instance, whose
            // RegisterTemplateDefinition drives both the required-property check and the address
            // lookups.
            _sunSpecRegisterProvider = sunSpecRegisterProvider ?? SunSpecRegisterProvider.Instance;
        }

        public bool Discovery(ushort startAddress, List<SupportedProperty> requiredProperties, ReadRegistersDelegate readRegisters)
        {
            if (!CheckSunSpecIdentifier(startAddress, readRegisters))
            {
                return false;
            }

            // Cleared only after the marker is confirmed, so a failed marker check keeps the
            // models from the previous run.
            _models.Clear();

            // The first model header sits right after the marker registers.
            var modelAddress = (ushort)(startAddress + SunSpecConstants.SunSIdentifierAddressLength);

            while (true)
            {
                var read = readRegisters(ClientId, modelAddress, SunSpecConstants.CommonModelHeaderLength);

                if (read == null)
                {
                    _logger.Error($"Read model register {modelAddress} failed. So, we continue with the check to see whether all the necessary models have already been read.");
                    break;
                }

                // Each header holds the model id in its first register and, in the second, the
                // body length excluding the header.
                var modelId = read[0];
                var modelLength = read[1];

                // The length is validated before the end marker is recognised, so the end model's
                // length must also pass CheckModelLength.
                if (!SunSpecRegisterProvider.CheckModelLength(modelId, modelLength))
                {
                    _logger.Error($"Invalid length={modelLength} for model id={modelId}");
                    return false;
                }

                if (modelId == SunSpecConstants.MODEL_ID_END)
                {
                    // No more models
                    break;
                }

                // Found model
                if (!_models.TryGetValue(modelId, out var models))
                {
                    _models[modelId] = new List<Tuple<ushort, ushort>> { new Tuple<ushort, ushort>(modelAddress, modelLength) };
                }
                else
                {
                    // same model found multiple times, just log
                    models.Add(new Tuple<ushort, ushort>(modelAddress, modelLength));
                    _logger.Info($"Duplicate SunSpec model { modelId }");
                }

                // The common model's body starts right after its header; its first 32 registers
                // are read only to log the manufacturer and device names.
                if (modelId == SunSpecConstants.MODEL_ID_COMMON)
                {
                    LogSunSpecManufacturerModel((ushort)(modelAddress + SunSpecConstants.CommonModelHeaderLength), readRegisters);
                }

                _logger.Info($"Found model {modelId} at address {modelAddress} and length: {modelLength}");

                // Computed as int, so a chain running past register 65535 is caught below instead
                // of wrapping; for example, a model at 65000 with length 600 gives at least 65600
                // and stops discovery.
                var nextModelAddress = modelAddress + modelLength + SunSpecConstants.CommonModelHeaderLength;

                if (nextModelAddress > ushort.MaxValue)
                {
                    _logger.Error($"Invalid model start address {nextModelAddress}");
                    return false;
                }

                modelAddress = (ushort)nextModelAddress;
            }

            // Check if all required models are identified
            foreach (var sp in requiredProperties)
            {
                // Every required property must have a template entry, even optional ones. A
                // non-optional property passes if its template list is null or if any of its model
                // ids was found, so an empty template list fails it.
                if (!_sunSpecRegisterProvider.RegisterTemplateDefinition.TryGetValue(sp.Name,
                        out var registerDefinitions))
                {
                    _logger.Error($"Internal error: No SunSpec register definition for property {sp.Name}");
                    return false;
                }

                if (sp.Flag != SupportedPropertyFlag.Optional && registerDefinitions != null &&
                    !registerDefinitions.Any(registerDefinition => _models.ContainsKey(registerDefinition.ModelId)))
                {
                    _logger.Error($"No model containing required property {sp.Name} found.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the marker registers, splits the first two into bytes with the high byte first,
        /// and compares their ASCII text with SunSIdentifier; a failed read counts as not found and
        /// is not logged.
        /// </summary>
        private bool CheckSunSpecIdentifier(ushort startAddress, ReadRegistersDelegate readRegisters)
        {
            var sIdBytesRegisters = readRegisters(ClientId, startAddress, SunSpecConstants.SunSIdentifierAddressLength);

            if (sIdBytesRegisters == null)
            {
                return false;
            }

            var data = new byte[4];
            data[0] = (byte)(sIdBytesRegisters[0] >> 8);
            data[1] = (byte)sIdBytesRegisters[0];
            data[2] = (byte)(sIdBytesRegisters[1] >> 8);
            data[3] = (byte)sIdBytesRegisters[1];
            string txt = Encoding.ASCII.GetString(data);

            if (txt != SunSpecConstants.SunSIdentifier)
            {
                _logger.Error("SunSpec identifier 'SunS' not found at address " + startAddress);
                return false;
            }

            return true;
        }

        private void LogSunSpecManufacturerModel(ushort startAddress, ReadRegistersDelegate readRegisters)
        {
            // Reads 32 registers: the first 16 hold the manufacturer string and the next 16 the
            // device model string.
            var read = readRegisters(ClientId, startAddress, 32);

            if (read == null)
            {
                return;
            }

            // Array.Copy throws if fewer than 32 registers came back; the catch only logs, so
            // discovery carries on.
            try
            {
                var manufRegisters = new ushort[16];
                var deviceRegisters = new ushort[16];
                Array.Copy(read, 0, manufRegisters, 0, 16);
                Array.Copy(read, 16, deviceRegisters, 0, 16);

                var stringDecoder = new RegisterValueDecoder(new[] { ushort.MaxValue });

                if (!stringDecoder.TryParseValue<string>(manufRegisters, out var manufacturer, TypeCode.Empty))
                {
                    manufacturer = "-";
                }

                if (!stringDecoder.TryParseValue<string>(deviceRegisters, out var type, TypeCode.Empty))
                {
                    type = "-";
                }

                _logger.Info($"Found manufacturer = {manufacturer} and type = {type}");
            }
            catch (Exception e)
            {
                _logger.Error("Failed get common device information.", e);
            }
        }

        public bool TryGetRegister(PropertyName propertyName, out RegisterConfig registerConfig)
        {
            registerConfig = null;

            // Templates are tried in list order and the first whose model was discovered wins, so
            // the list order sets the priority between models that offer the same property.
            if (!_sunSpecRegisterProvider.RegisterTemplateDefinition.TryGetValue(propertyName, out var registerDefinitions))
            {
                _logger.Error($"Unknown property { propertyName }");
                return false;
            }

            // A property listed with a null template list has no registers.
            if (registerDefinitions == null)
            {
                return false;
            }

            foreach (var registerDefinition in registerDefinitions)
            {
                if (GetRegisterForModel(registerDefinition, out registerConfig, out _))
                {
                    return true;
                }
            }
            return false;
        }

        public List<SunSpecRegisterConfig> GetSunSpecRegisterConfig(PropertyName propertyName)
        {
            // An unknown property yields null, while a known property whose models were not found
            // yields an empty list.
            if (!_sunSpecRegisterProvider.RegisterTemplateDefinition.TryGetValue(propertyName, out var registerConfigs))
            {
                _logger.Error($"Unknown property { propertyName }");
                return null;
            }

            List<SunSpecRegisterConfig> sunSpecRegisterConfigs = new List<SunSpecRegisterConfig>();

            foreach (var sunSpecRegisterConfig in registerConfigs ?? new List<SunSpecRegisterConfig>())
            {
                if (GetRegisterForModel(sunSpecRegisterConfig, out var registerConfig, out var modelLength))
                {
                    // The 'with' copy leaves the shared template untouched and gives it the
                    // absolute register, the model length and this client.
                    sunSpecRegisterConfigs.Add(sunSpecRegisterConfig with
                    {
                        RegisterConfig = registerConfig,
                        ModelLength = modelLength,
                        ClientId = ClientId
                    });
                }
            }

            return sunSpecRegisterConfigs;
        }

        private bool GetRegisterForModel(SunSpecRegisterConfig sunSpecRegisterConfig, out RegisterConfig registerConfig, out ushort modelLength)
        {
            // Example: a template at offset 14 in a model found at 40070 maps to register 40084;
            // any later occurrences of the same model are ignored.
            if (_models is not null && _models.TryGetValue(sunSpecRegisterConfig.ModelId, out var modelAddresses))
            {
                // use the first address / only one for now
                var (modelAddress, modelLen) = modelAddresses.First();

                registerConfig = sunSpecRegisterConfig.RegisterConfig with
                {
                    Address = (ushort)(modelAddress + sunSpecRegisterConfig.RegisterConfig.Address)
                };

                modelLength = modelLen;

                return true;
            }

            registerConfig = null;
            modelLength = 0;
            return false;
        }
    }
}
