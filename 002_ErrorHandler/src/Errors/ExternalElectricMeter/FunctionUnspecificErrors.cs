/*
 * Public external meter error numbers, within the 100-199 range of ChargePointErrorsInternal.
 */
namespace ErrorHandler.Errors.ExternalElectricMeter
{
    public enum FunctionUnspecificErrors
    {
        NotReachable = 102,
        ComponentSpecificError = 106,
    }
}
