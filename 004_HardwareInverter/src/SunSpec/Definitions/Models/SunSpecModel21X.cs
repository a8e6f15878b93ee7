/*
 * Defines register layouts for SunSpec meter models whose phase count grows with the model id.
 * Only a MeterData request gets real configs; any other property maps to an empty list. For
 * MeterData, current and real power points are added per phase. Each point is a two-register
 * Float32, at an address that steps by two per phase. All phases share the decoder the provider
 * returns for the phase A name. Ids below 212 get L1 only, 212 adds L2, and 213 or above adds L3.
 */
using System.Collections.Generic;
using HardwareInverter.DataTypes;
using HardwareInverter.Interfaces;
using HardwareInverter.SunSpec.DataTypes;
namespace HardwareInverter.SunSpec.Definitions.Models;

public sealed class SunSpecModel21X : SunSpecModelBase
{
    public override ushort ModelId { get; }

    public SunSpecModel21X(ushort modelId)
    {
        ModelId = modelId;
    }

    public override Dictionary<PropertyName, List<RegisterConfig>> GetRegisterPropertyConfigs(ISunSpecRegisterProvider provider,
        PropertyName propertyName)
    {
        return propertyName == PropertyName.MeterData
            ? GetRegisterConfigs(provider)
            : new Dictionary<PropertyName, List<RegisterConfig>> { { propertyName, new List<RegisterConfig>() } };
    }

    private Dictionary<PropertyName, List<RegisterConfig>> GetRegisterConfigs(ISunSpecRegisterProvider provider)
    {
        var propertyConfigs = new Dictionary<PropertyName, List<RegisterConfig>>();
        // Both helpers write into the same dictionary under distinct property names, so their
        // order does not affect the result.
        AddMeterCurrentRegisterConfigs(provider, ref propertyConfigs);
        AddMeterRealPowerRegisterConfigs(provider, ref propertyConfigs);
        return propertyConfigs;
    }

    private void AddMeterCurrentRegisterConfigs(ISunSpecRegisterProvider provider, ref Dictionary<PropertyName, List<RegisterConfig>> registerPropertyConfigs)
    {
        var decoder = GetDecoderFor(provider, SunSpecDataName.AphA);
        // Addresses are offsets inside the model block, so the currents sit at 2, 4 and 6.
        ushort valueAddress = 2;
        registerPropertyConfigs[PropertyName.MeterAcCurrentL1] = GetRegisterPointConfig(valueAddress,
            SunSpecDataName.AphA, decoder);
        // The checks are strict: ModelId 212 passes this one and gets L2, but stops at the next
        // check.
        if (ModelId < 212)
        {
            return;
        }
        
        valueAddress += 2;
        registerPropertyConfigs[PropertyName.MeterAcCurrentL2] = GetRegisterPointConfig(valueAddress,
            SunSpecDataName.AphB, decoder);
        if (ModelId < 213)
        {
            return;
        }

        valueAddress += 2;
        registerPropertyConfigs[PropertyName.MeterAcCurrentL3] = GetRegisterPointConfig(valueAddress,
            SunSpecDataName.AphC, decoder);
    }

    private void AddMeterRealPowerRegisterConfigs(ISunSpecRegisterProvider provider, 
        ref Dictionary<PropertyName, List<RegisterConfig>> registerPropertyConfigs)
    {
        var decoder = GetDecoderFor(provider, SunSpecDataName.WphA);
        
        // Real power starts at 28, so phases L1 to L3 sit at 28, 30 and 32.
        ushort valueAddress = 28;
        registerPropertyConfigs[PropertyName.MeterAcRealPowerL1] = GetRegisterPointConfig(valueAddress, SunSpecDataName.WphA, decoder);
        if (ModelId < 212)
        {
            return;
        }

        valueAddress += 2;
        registerPropertyConfigs[PropertyName.MeterAcRealPowerL2] = GetRegisterPointConfig(
            valueAddress, SunSpecDataName.WphB, decoder);
        if (ModelId < 213)
        {
            return;
        }

        valueAddress += 2;
        registerPropertyConfigs[PropertyName.MeterAcRealPowerL3] = GetRegisterPointConfig(
            valueAddress, SunSpecDataName.WphC, decoder);
    }

    /// <summary>
    /// Each property gets a one-element list, which is the shape callers of
    /// GetRegisterPropertyConfigs receive.
    /// </summary>
    private List<RegisterConfig> GetRegisterPointConfig(ushort valueAddress, SunSpecDataName valueDataName, IRegisterValueDecoder valueDecoder)
        => new List<RegisterConfig>
        {
            new RegisterConfig
            {
                Address = valueAddress,
                DataType = RegisterDataType.Float32,
                Size = 2,
                DataName = valueDataName,
                ValueDecoder = valueDecoder
            }
        };
}
