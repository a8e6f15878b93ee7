using System.Runtime.CompilerServices;
using log4net;
using HardwareComponentsShared;
using HardwareInverter.DataTypes;
using HardwareInverter.Decoder;
using HardwareInverter.Interfaces;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec;

/// <summary>
/// Supports specific SunSpec communication for the SMA inverter brand.
/// </summary>
public class SmaSunSpec : ISunSpec
{
    /// <summary>
    /// Also passed to the default provider built in the constructor.
    /// </summary>
    private static readonly ILog Logger = LogManager.GetLogger(typeof(SmaSunSpec).FullName);
    /// <summary>
    /// Powers are in separate register blocks than currents on SMA Tripower.
    /// </summary>
    private static readonly ushort BlockPowerRegistersStart = 31259;
    /// <summary>
    /// Start of the SMA block holding the three phase currents, each two registers wide.
    /// </summary>
    private static readonly ushort BlockCurrentRegistersStart = 31435;

    private readonly ISunSpec _defaultSunSpec;

    public ModbusIndividualAddress ClientId { get; }

    /// <summary>
    /// Initializes a new instance of this object.
    /// </summary>
    /// <param name="clientId">The clientID is the SunSpec base unit address and represents a device in a Modbus chain.</param>
    /// <param name="sunSpec">Base functionality provider to read and write sun spec registers.</param>
    public SmaSunSpec(ModbusIndividualAddress clientId, ISunSpec sunSpec = null)
    {
        ClientId = clientId;
        // The default provider talks to the unit at client id plus 123, not the inverter's own id;
        // the byte cast wraps on overflow.
        _defaultSunSpec = sunSpec ?? new SunSpec((ModbusIndividualAddress)((byte)clientId + 123), Logger);

    }

    /// <summary>
    /// Checks the availability of a certain SMA register number.
    /// </summary>
    /// <param name="address">The register address.</param>
    /// <param name="numberOfRegisters">Number of registers for readout.</param>
    /// <param name="invalidValue">The value that indicates that the register isn't in use.</param>
    /// <param name="readRegisters">Method to read from inverter.</param>
    /// <returns>True: The register number is available. False: The register number isn't available. </returns>
    private bool CheckRegisterAvailability(ushort address, ushort numberOfRegisters, ushort[] invalidValue, ReadRegistersDelegate readRegisters)
    {
        // Each value spans two registers, so 6 values read 12 registers.
        var registersLength = (ushort)(numberOfRegisters * 2);
        var registers = readRegisters.Invoke(ClientId, address, registersLength);
        // A failed or short read counts as unavailable.
        if (registers == null || registers.Length != registersLength)
        {
            return false;
        }

        for (var i = 0; i < numberOfRegisters; i++)
        {
            // Each two-register value is compared with the two-word invalid marker; any single
            // match makes the whole block unavailable.
            if (registers[(2*i)..(2*i+2)].SequenceEqual(invalidValue))
            {
                return false;
            }
        }
        return true;
    }


    /// <summary>
    /// Discover the inverter using SunSpec models.
    /// </summary>
    /// <param name="startAddress">The modbus start registration address for SunSpec discovery.</param>
    /// <param name="requiredProperties">Collection of property information for discovery.</param>
    /// <param name="readRegisters">Delegate to read registers.</param>
    /// <returns>True = Discovery successful. False = Discovery failed, required properties are missing.</returns>
    public bool Discovery(ushort startAddress, List<SupportedProperty> requiredProperties, ReadRegistersDelegate readRegisters)
    {
        var retVal = true;
        var filteredProperties = new List<SupportedProperty>(requiredProperties);
        // Only when meter data is required is the SMA current block probed.
        if (requiredProperties.Contains(new SupportedProperty(PropertyName.MeterData)))
        {
            // Check for valid meter values on startup, because SMA doesn't use common comparison register but unique values.
            // On SMA Tripower power registers contain 0xFFFF FFFF FFFF. In final operation this value is valid.
            // Therefore, it cannot be checked for validity on installation. In this case the validity of the current
            // registers is checked.
            retVal &= CheckRegisterAvailability(BlockCurrentRegistersStart, 3, new ushort[] { 0x8000, 0x0000 }, readRegisters); // SMA: A_a ... A_C
            if (!retVal)
            {
                return false;
            }
            // MeterData is served from the SMA blocks below, so the default provider must not look
            // for it.
            filteredProperties.Remove(new SupportedProperty(PropertyName.MeterData));
        }
        return _defaultSunSpec.Discovery(startAddress, filteredProperties, readRegisters);
    }

    /// <summary>
    /// Retrieve registration configuration and data required to read and transcode a property.
    /// </summary>
    /// <param name="propertyName">Name of property to be requested.</param>
    /// <param name="registerConfig">When successful, the RegisterConfig will output the configuration data.</param>
    /// <returns>True = Found property name. False = Regulars can`T find the specified property name.</returns>
    /// <exception cref="NotImplementedException"></exception>
    public bool TryGetRegister(PropertyName propertyName, out RegisterConfig registerConfig)
    {
        // Callers must use GetSunSpecRegisterConfig; this member always throws.
        throw new NotImplementedException("NOT USED HERE...");
    }

    /// <inheritdoc/>
    public List<SunSpecRegisterConfig> GetSunSpecRegisterConfig(PropertyName propertyName)
    {
        // Meter and battery data use fixed SMA blocks; any other property comes from the default
        // provider.
        if (propertyName == PropertyName.MeterData)
        {
            // Each decoder is shared by both entries of its phase, pairing the two registers read
            // for that phase.
            var powerL1Decoder = new MinusPlusPointDecoder(SunSpecDataName.Metering_GridMs_W_phsA);
            var powerL2Decoder = new MinusPlusPointDecoder(SunSpecDataName.Metering_GridMs_W_phsB);
            var powerL3Decoder = new MinusPlusPointDecoder(SunSpecDataName.Metering_GridMs_W_phsC);
            return new List<SunSpecRegisterConfig>
            {
                new()
                {
                    // These model ids are local tags for the SMA blocks; block Size is in
                    // registers, six 32-bit powers giving 12, and inner Address values are offsets
                    // into the block.
                    ModelId = 10100,
                    ClientId = ClientId,
                    DataName = SunSpecDataName.Model,
                    RegisterConfig = new RegisterConfig
                    {
                        Address = BlockPowerRegistersStart,
                        Size = 12,
                        DataType = RegisterDataType.Block,
                        ValueDecoder = new RegisterBlockDecoder(new Dictionary<PropertyName, List<RegisterConfig>>
                        {
                            {
                                PropertyName.MeterAcRealPowerL1, new List<RegisterConfig>
                                {
                                    new() {Address = 0x0, Size = 2, DataName = SunSpecDataName.Metering_GridMs_W_phsA, DataType = RegisterDataType.Uint32, ValueDecoder = powerL1Decoder},
                                    new() {Address = 0x6, Size = 2, DataName = SunSpecDataName.WphA, DataType = RegisterDataType.Uint32, ValueDecoder = powerL1Decoder}
                                }
                            },
                            {
                                PropertyName.MeterAcRealPowerL2, new List<RegisterConfig>
                                {
                                    new() {Address = 0x2, Size = 2, DataName = SunSpecDataName.Metering_GridMs_W_phsB, DataType = RegisterDataType.Uint32, ValueDecoder = powerL2Decoder},
                                    new() {Address = 0x8, Size = 2, DataName = SunSpecDataName.WphB, DataType = RegisterDataType.Uint32, ValueDecoder = powerL2Decoder}
                                }
                            },
                            {
                                PropertyName.MeterAcRealPowerL3, new List<RegisterConfig>
                                {
                                    new() {Address = 0x4, Size = 2, DataName = SunSpecDataName.Metering_GridMs_W_phsC, DataType = RegisterDataType.Uint32, ValueDecoder = powerL3Decoder},
                                    new() {Address = 0xa, Size = 2, DataName = SunSpecDataName.WphC, DataType = RegisterDataType.Uint32, ValueDecoder = powerL3Decoder}
                                }
                            }
                        })
                    }
                },
                new()
                {
                    ModelId = 10101,
                    ClientId = ClientId,
                    DataName = SunSpecDataName.Model,
                    RegisterConfig = new RegisterConfig
                    {
                        // M701_S15a_Sunny_Tripower_X_Modbus_de-DE_V15.pdf; Seite 231 (1-basiert), 248 (1-basiert), 255 (1-basiert) und 822 (1-basiert) 
                        Address = BlockCurrentRegistersStart,
                        Size = 6,
                        DataType = RegisterDataType.Block,
                        ValueDecoder = new RegisterBlockDecoder(new Dictionary<PropertyName, List<RegisterConfig>>
                        {
                            {
                                PropertyName.MeterAcCurrentL1, new List<RegisterConfig>
                                {
                                    new() {Address = 0x0, Size = 2, DataName = SunSpecDataName.AphA, DataType = RegisterDataType.Int32, ValueDecoder = new RegisterValueDecoder(
                                        // M701_S15a_Sunny_Tripower_X_Modbus_de-DE_V15.pdf Seite 821 (1-basiert) (Zeichnung Mitte):
                                        // Exponent must be multiplied by 10 ^ (negat. Exponent)
                                        // Exponent is negative and has not default value = 65535 (0xFFFF), therefore best suitable unsigned representation is 0x8000
                                        new ushort[]{ 0x8000, 0x0000 },
                                        null,
                                        x => Convert.ToSingle(x) * 0.001)}
                                }
                            },
                            {
                                PropertyName.MeterAcCurrentL2, new List<RegisterConfig>
                                {
                                    new() {Address = 0x2, Size = 2, DataName = SunSpecDataName.AphB, DataType = RegisterDataType.Int32, ValueDecoder = new RegisterValueDecoder(new ushort[]{ 0x8000, 0x0000 }, null, x => Convert.ToSingle(x) * 0.001)}
                                }
                            },
                            {
                                PropertyName.MeterAcCurrentL3, new List<RegisterConfig>
                                {
                                    new() {Address = 0x4, Size = 2, DataName = SunSpecDataName.AphC, DataType = RegisterDataType.Int32, ValueDecoder = new RegisterValueDecoder(new ushort[]{ 0x8000, 0x0000 }, null, x => Convert.ToSingle(x) * 0.001)}
                                }
                            }
                        })
                    }
                }
            };
        }

        // Battery data is read from two separate SMA blocks: DC power and state of charge.
        if (propertyName == PropertyName.BatteryData)
        {
            // One decoder pairs the CurBatCha and DCW registers of the same block.
            var dcPowerDecoder = new MinusPlusPointDecoder(SunSpecDataName.CurBatCha);
            return new List<SunSpecRegisterConfig>
            {
                new()
                {
                    // Four registers give two 32-bit values at offsets 0 and 2.
                    ModelId = 10102,
                    ClientId = ClientId,
                    DataName = SunSpecDataName.Model,
                    RegisterConfig = new RegisterConfig
                    {
                        // M701_S15a_Sunny_Tripower_X_Modbus_de-DE_V15.pdf
                        Address = 31393,
                        Size = 4,
                        DataType = RegisterDataType.Block,
                        ValueDecoder = new RegisterBlockDecoder(new Dictionary<PropertyName, List<RegisterConfig>>
                        {
                            {
                                PropertyName.DcPower, new List<RegisterConfig>
                                {
                                    new() {Address = 0x0, Size = 2, DataName = SunSpecDataName.CurBatCha, DataType = RegisterDataType.Uint32, ValueDecoder = dcPowerDecoder},
                                    new() {Address = 0x2, Size = 2, DataName = SunSpecDataName.DCW, DataType = RegisterDataType.Uint32, ValueDecoder = dcPowerDecoder},
                                }
                            }
                        })
                    }
                },
                new()
                {
                    ModelId = 10103,
                    ClientId = ClientId,
                    DataName = SunSpecDataName.Model,
                    RegisterConfig = new RegisterConfig
                    {
                        Address = 30845,
                        Size = 2,
                        DataType = RegisterDataType.Block,
                        ValueDecoder = new RegisterBlockDecoder(new Dictionary<PropertyName, List<RegisterConfig>>
                        {
                            {
                                PropertyName.StateOfCharge, new List<RegisterConfig>
                                {
                                    new() {Address = 0x0, Size = 2, DataName = SunSpecDataName.SoC, DataType = RegisterDataType.Uint32, ValueDecoder = new RegisterValueDecoder(new ushort[]{ 0xffff, 0xffff })}
                                }
                            }
                        })
                    }
                }
            };
        }

        // Everything else uses the standard SunSpec models found during discovery.
        return _defaultSunSpec.GetSunSpecRegisterConfig(propertyName);
    }

    /// <summary>
    /// Returns the SunSpec register provider.
    /// </summary>
    public ISunSpecRegisterProvider Provider => _defaultSunSpec.Provider;
}
