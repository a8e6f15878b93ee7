using log4net;
using HardwareComponentsShared;
using HardwareInverter.DataTypes;
using HardwareInverter.Interfaces;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec;

/// <summary>
/// Supports specific SunSpec communication for the Fronius inverter brand.
/// </summary>
public class FroniusSunSpec : ISunSpec
{
    /// <summary>
    /// Shared by the default and meter providers built in the constructor.
    /// </summary>
    private static readonly ILog Logger = LogManager.GetLogger(typeof(FroniusSunSpec).FullName);

    private readonly ISunSpec _defaultSunSpec;

    private readonly ISunSpec _meterSunSpec;

    public ModbusIndividualAddress ClientId { get; }

    /// <summary>
    /// Initializes a new instance of this object.
    /// </summary>
    /// <param name="clientId">The clientID is the SunSpec base unit address and represents a device in a Modbus chain.</param>
    /// <param name="sunSpec">Base functionality provider to read and write sun spec registers.</param>
    /// <param name="meterSunSpec">Optional meter provider to read meter data. If it isn't set, a default implementation is used.</param>
    public FroniusSunSpec(ModbusIndividualAddress clientId, ISunSpec sunSpec = null, ISunSpec meterSunSpec = null)
    {
        ClientId = clientId;
        _defaultSunSpec = sunSpec ?? new SunSpec(clientId, Logger);
        // The meter provider always uses unit address 200 unless one is injected, independent of
        // the inverter's own client id.
        _meterSunSpec = meterSunSpec ?? new SunSpec((ModbusIndividualAddress)200, Logger);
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
        // Meter data is discovered separately on the meter unit; all other properties go to the
        // inverter unit.
        var meterData = requiredProperties.Where(x => x.Name == PropertyName.MeterData).ToList();
        if (meterData.Count > 0)
        {
            Logger.Info("The inverter search for a SmartMeter SunSpec model...");
            if (!_meterSunSpec.Discovery(startAddress, meterData, readRegisters))
            {
                Logger.Error("The inverter doesn't support a SmartMeter SunSpec model.");
                // A required meter model that is missing fails the whole discovery before the
                // inverter models are searched.
                return false; 
            }
        }
        else
        {
            Logger.Debug("The inverter needn't a SmartMeter SunSpec model.");
        }

        // MeterData is removed so the default provider is never asked for a model it lives on
        // another unit.
        var filteredProperties = requiredProperties.Where(x => x.Name != PropertyName.MeterData).ToList();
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
        if (propertyName == PropertyName.MeterData)
        {
            // Meter register configs come from the meter unit's discovery, matching the split in
            // Discovery.
            return _meterSunSpec.GetSunSpecRegisterConfig(propertyName);
        }

        return _defaultSunSpec.GetSunSpecRegisterConfig(propertyName);
    }

    /// <summary>
    /// Returns the SunSpec register provider.
    /// </summary>
    public ISunSpecRegisterProvider Provider => _defaultSunSpec.Provider;
}
