/*
 * Marks a property as mandatory or optional.
 */
namespace HardwareInverter.Interfaces;

public enum SupportedPropertyFlag
{
    Mandatory,
    Optional
}
