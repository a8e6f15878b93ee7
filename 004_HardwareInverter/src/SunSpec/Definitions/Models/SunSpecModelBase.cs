/*
 * Default model definition that subclasses override: model id 0, no register configs, and one
 * grouping definition created per instance. RegisterGroupingDataParser builds a new parser on
 * every access from the current grouping definition. GetDecoderFor forwards to the provider, so
 * derived models that override either member change which parser or decoder their configs use.
 */
using System.Collections.Generic;
using HardwareInverter.DataTypes;
using HardwareInverter.Decoder.Parser;
using HardwareInverter.Interfaces;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec.Definitions.Models
{
    public class SunSpecModelBase : ISunSpecModelDefinition
    {
        public virtual ushort ModelId => 0;
        public virtual IRegisterGroupingPointDataDefinition RegisterGroupingPointDataDefinition => _registerGroupingPointDataDefinition;

        public virtual Dictionary<PropertyName, List<RegisterConfig>> GetRegisterPropertyConfigs(ISunSpecRegisterProvider provider,
            PropertyName propertyName) => new Dictionary<PropertyName, List<RegisterConfig>>();

        public virtual IRegisterGroupingDataParser RegisterGroupingDataParser => new RegisterGroupingDataParser(RegisterGroupingPointDataDefinition);

        protected virtual IRegisterValueDecoder GetDecoderFor(ISunSpecRegisterProvider provider, SunSpecDataName name) => provider.GetValueDecoder(name);

        private readonly RegisterGroupingPointDataDefinition _registerGroupingPointDataDefinition = new RegisterGroupingPointDataDefinition();
    }
}
