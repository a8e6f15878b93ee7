/*
 * Describes where the DC power registers of model 160 sit and which decoders read them. For
 * DcPower, the result lists a scale-factor register, the group count N and a 20-register group
 * block. A RegisterGroupDecoder reads ID, IDStr and DCW inside that block. Any other property gets
 * an empty list. The grouping definition names N as the group count and IDStr as the group point
 * id.
 */
using System.Collections.Generic;

using HardwareInverter.Decoder;
using HardwareInverter.DataTypes;
using HardwareInverter.Interfaces;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec.Definitions.Models
{
  public sealed class SunSpecModel160 : SunSpecModelBase
  {
    /// <inheritdoc/>
    public override ushort ModelId => 160;

    /// <inheritdoc/>
    public override IRegisterGroupingPointDataDefinition RegisterGroupingPointDataDefinition => _registerGroupingPointDataDefinition;

    /// <inheritdoc/>
    public override Dictionary<PropertyName, List<RegisterConfig>> GetRegisterPropertyConfigs(ISunSpecRegisterProvider provider, PropertyName propertyName)
    {
      // DcPower is the only property with registers here; every other property falls through to
      // the empty list below.
      if (propertyName == PropertyName.DcPower)
      {
        // This decoder, built from SunSpecDataName.None, reads N, ID and IDStr.
        IRegisterValueDecoder valueDecoder = provider.GetValueDecoder(SunSpecDataName.None);
        // The same instance decodes both DCW_SF and each group's DCW.
        IRegisterValueDecoder sfValueDecoder = provider.GetValueDecoder(SunSpecDataName.DCW_SF);

        // Group offsets are 0 (ID, 1 register), 1 (IDStr, 8 registers) and 11 (DCW, 1 register).
        // The last field ends at offset 12, inside the group Size of 20.
        return new Dictionary<PropertyName, List<RegisterConfig>>()
        {
          {
            propertyName, new List<RegisterConfig>()
            {
              new RegisterConfig() {Address = 2, DataType = RegisterDataType.Int16, Size = 1, DataName = SunSpecDataName.DCW_SF, ValueDecoder = sfValueDecoder},
              new RegisterConfig() {Address = 6, DataType = RegisterDataType.Uint16 , Size = 1, DataName = SunSpecDataName.N, ValueDecoder = valueDecoder},
              new RegisterConfig()
              {
                Address = 8, DataType = RegisterDataType.Group, Size = 20 , DataName = SunSpecDataName.Grouping,
                ValueDecoder = new RegisterGroupDecoder(new List<RegisterConfig>()
                {
                  new RegisterConfig() {Address = 0, DataType = RegisterDataType.Uint16, Size = 1, DataName = SunSpecDataName.ID, ValueDecoder = valueDecoder},
                  new RegisterConfig() {Address = 1, DataType = RegisterDataType.String, Size = 8, DataName = SunSpecDataName.IDStr, ValueDecoder = valueDecoder},
                  new RegisterConfig() {Address = 11, DataType = RegisterDataType.Uint16, Size = 1, DataName = SunSpecDataName.DCW, ValueDecoder = sfValueDecoder},
                })
              }
            }
          },
        };
      }

      // The key is still added, so the result always holds propertyName, even with no registers.
      return new Dictionary<PropertyName, List<RegisterConfig>>()
      {
        { propertyName, new List<RegisterConfig>() },
      };
    }

    #region Private structures

    /// <summary>
    /// Private Grouping Point Definition
    /// </summary>
    private readonly RegisterGroupingPointDataDefinition _registerGroupingPointDataDefinition = new RegisterGroupingPointDataDefinition()
    {
      GroupCountDataName = SunSpecDataName.N,
      GroupPointIdDataName = SunSpecDataName.IDStr
    };
    #endregion
  }
}
