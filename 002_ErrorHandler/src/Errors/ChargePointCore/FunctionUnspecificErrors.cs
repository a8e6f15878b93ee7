/*
 * Public charge point error numbers, reused by ChargePointErrorsInternal and the internal enum.
 */
namespace ErrorHandler.Errors.ChargePointCore
{
    public enum FunctionUnspecificErrors
    {
        WrongComponentFound = 1,
        NotReachable = 2,
        ChargePointSpecificError = 6,
        CloudError = 7,
    }
}
