/*
 * Wraps a property name as a supported property whose flag is always fixed to Optional.
 */
namespace HardwareInverter.Interfaces
{
    public class OptionalProperty : SupportedProperty
    {
        public OptionalProperty(DataTypes.PropertyName name) : base(name, SupportedPropertyFlag.Optional)
        {
        }
    }
}
