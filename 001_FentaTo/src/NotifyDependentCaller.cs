/*
 * Switch passed to SetupValue to turn dependent notification on or off.
 */
namespace FentaTo
{
    public enum NotifyDependentCaller
    {
        Disabled,
        Enabled
    }
}
