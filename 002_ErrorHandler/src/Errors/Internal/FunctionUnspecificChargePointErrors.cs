/*
 * Internal numbers placed in fixed charge point hashes. NotReachable and CloudError copy the
 * public values 2 and 7; the others are numbered separately.
 */
namespace ErrorHandler.Errors.Internal
{
    public enum FunctionUnspecificChargePointErrors
    {
        // function unspecific charge point errors (0-99)
        Configuration = 1,
        NotReachable = (int)ChargePointCore.FunctionUnspecificErrors.NotReachable,
        ChargePointSpecificError = 3,
        WrongChargerFound = 4,
        LoadManagementInvalidCurrent = 5,
        CloudError = (int)ChargePointCore.FunctionUnspecificErrors.CloudError,
    }
}
