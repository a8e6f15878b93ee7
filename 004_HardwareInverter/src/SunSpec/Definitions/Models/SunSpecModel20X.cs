using System.Collections.Generic;

using HardwareInverter.DataTypes;
using HardwareInverter.Interfaces;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec.Definitions.Models
{
  /// <summary>
  /// SunSpec Meter Models: 201 - 203
  /// <para>See: SunSpec_Meter_Model_20200701.xml</para>
  /// </summary>
  public class SunSpecModel20X : SunSpecModelBase
  {
    /// <inheritdoc/>
    public override ushort ModelId { get; }

    /// <summary>
    /// <para>Instantiates SunSpec Model 20X</para>
    /// </summary>
    public SunSpecModel20X(ushort modelId)
    {
      // The ID is expected to be 201, 202 or 203, and it decides how many phases get configured:
      // 201 gives L1, 202 gives L1 and L2, 203 gives L1 to L3.
      ModelId = modelId;
    }

    /// <inheritdoc/>
    public override Dictionary<PropertyName, List<RegisterConfig>> GetRegisterPropertyConfigs(ISunSpecRegisterProvider provider, PropertyName propertyName)
    {
      // MeterData is the only property that produces registers here, and it fills the per-phase
      // current and power entries in one call.
      if (propertyName == PropertyName.MeterData)
      {
        return GetRegisterConfigs(provider);
      }

      return new Dictionary<PropertyName, List<RegisterConfig>>()
      {
        { propertyName, new List<RegisterConfig>() },
      };
    }

    #region Private members

    /// <summary>
    /// <para>Gets register configs for all properties</para>
    /// </summary>
    /// <param name="provider">The SunSpec register provider to use</param>
    /// <returns>The register configs by property</returns>
    private Dictionary<PropertyName, List<RegisterConfig>> GetRegisterConfigs(ISunSpecRegisterProvider provider)
    {
      // The current and real power helpers write disjoint keys into the same dictionary, so the
      // order of the two calls does not change the result.
      var result = new Dictionary<PropertyName, List<RegisterConfig>>();

      AddMeterCurrentRegisterConfigs(provider, ref result);
      AddMeterRealPowerRegisterConfigs(provider, ref result);

      return result;
    }

    /// <summary>
    /// <para>Gets meter current register configurations</para>
    /// </summary>
    /// <param name="provider">The SunSpec register provider to use</param>
    /// <param name="registerPropertyConfigs">The current result with property to register configurations</param>
    private void AddMeterCurrentRegisterConfigs(ISunSpecRegisterProvider provider, ref Dictionary<PropertyName, List<RegisterConfig>> registerPropertyConfigs)
    {
      // Meter AC Current L1
      var valueDecoder = GetDecoderFor(provider, SunSpecDataName.A_SF);
      // All phase currents share the scale factor at address 4, and the phase currents sit at 1 to
      // 3.
      ushort addressFactor = 4; // Current scale factor
      ushort addressL1 = 1; // Phase 1 Current
      registerPropertyConfigs[PropertyName.MeterAcCurrentL1] = GetRegisterPointConfig(addressFactor, addressL1, SunSpecDataName.A_SF, SunSpecDataName.AphA, valueDecoder);

      // A model below 202 stops after L1, so the L2 and L3 keys are absent rather than empty.
      if (ModelId < 202) { return; }

      // Meter AC Current L2
      valueDecoder = GetDecoderFor(provider, SunSpecDataName.A_SF);
      ushort addressL2 = 2; // Phase 2 Current
      registerPropertyConfigs[PropertyName.MeterAcCurrentL2] = GetRegisterPointConfig(addressFactor, addressL2, SunSpecDataName.A_SF, SunSpecDataName.AphB, valueDecoder);

      // Only model 203 and above go on to add the third phase.
      if (ModelId < 203) { return; }

      // Meter AC Current L3
      valueDecoder = GetDecoderFor(provider, SunSpecDataName.A_SF);
      ushort addressL3 = 3; // Phase 3 Current
      registerPropertyConfigs[PropertyName.MeterAcCurrentL3] = GetRegisterPointConfig(addressFactor, addressL3, SunSpecDataName.A_SF, SunSpecDataName.AphC, valueDecoder);
    }

    /// <summary>
    /// <para>Gets meter real power register configurations</para>
    /// </summary>
    /// <param name="provider">The SunSpec register provider to use</param>
    /// <param name="registerPropertyConfigs">The current result with property to register configurations</param>
    private void AddMeterRealPowerRegisterConfigs(ISunSpecRegisterProvider provider, ref Dictionary<PropertyName, List<RegisterConfig>> registerPropertyConfigs)
    {
      // Meter AC Real Power L1
      var valueDecoder = GetDecoderFor(provider, SunSpecDataName.ACW_SF);
      // Each phase gets its own decoder instance from the provider instead of sharing
      // valueDecoder.
      IRegisterValueDecoder decoder1 = GetDecoderFor(provider, SunSpecDataName.ACW_SF);
      IRegisterValueDecoder decoder2 = GetDecoderFor(provider, SunSpecDataName.ACW_SF);

      // Real power per phase sits at addresses 17 to 19, and all three share the scale factor at
      // address 20.
      ushort addressFactor = 20; // Real power scale factor
      ushort addressRPL1 = 17; // Phase 1 real power
      registerPropertyConfigs[PropertyName.MeterAcRealPowerL1] = GetRegisterPointConfig(addressFactor, addressRPL1, SunSpecDataName.ACW_SF, SunSpecDataName.WphA, valueDecoder);

      // The same cut-offs as for current apply, so models 201, 202 and 203 yield 1, 2 and 3 power
      // entries.
      if (ModelId < 202) { return; }

      // Meter AC Real Power L2
      ushort addressRPL2 = 18; // Phase 2 real power
      registerPropertyConfigs[PropertyName.MeterAcRealPowerL2] = GetRegisterPointConfig(addressFactor, addressRPL2, SunSpecDataName.ACW_SF, SunSpecDataName.WphB, decoder1);

      if (ModelId < 203) { return; }

      // Meter AC Real Power L3
      ushort addressRPL3 = 19; // Phase 3 real power
      registerPropertyConfigs[PropertyName.MeterAcRealPowerL3] = GetRegisterPointConfig(addressFactor, addressRPL3, SunSpecDataName.ACW_SF, SunSpecDataName.WphC, decoder2);
    }

    /// <summary>
    /// <para>Gets the list of configs for a register point containing a scale factor register and value register</para>
    /// </summary>
    /// <param name="scaleFactorAddress">The address of the scale factor register</param>
    /// <param name="valueAddress">The address of the value register</param>
    /// <param name="sfDataName">The data name if the SF register</param>
    /// <param name="valueDataName">The data name of the value register</param>
    /// <param name="valueDecoder">The value decoder to use</param>
    /// <returns>The list of register configs for the register point</returns>
    private List<RegisterConfig> GetRegisterPointConfig(ushort scaleFactorAddress, ushort valueAddress, SunSpecDataName sfDataName, SunSpecDataName valueDataName, IRegisterValueDecoder valueDecoder)
    {
      // The scale factor and the value point are both signed 16-bit single registers, and both use
      // the same decoder so the value can be scaled by the factor read alongside it.
      return new List<RegisterConfig>()
      {
        new RegisterConfig() { Address = scaleFactorAddress, DataType = RegisterDataType.Int16, Size = 1, DataName = sfDataName, ValueDecoder = valueDecoder },
        new RegisterConfig() { Address = valueAddress, DataType = RegisterDataType.Int16, Size = 1, DataName = valueDataName, ValueDecoder = valueDecoder },
      };
    }

    #endregion
  }
}
