/*
 * Internal numbers that ErrorHasher places in the low bytes of fixed external meter hashes.
 */
namespace ErrorHandler.Errors.Internal
{
    public enum FunctionUnspecificExternalElectricMeterErrors
    {
        Configuration = 1,
        NotReachable = 2,
        ExternalElectricMeterSpecificError = 3
    }
}
