/*
 * Internal numbers that ErrorHasher places in fixed inverter hashes; NotReachable copies the
 * public value 2.
 */
namespace ErrorHandler.Errors.Internal
{
    public enum FunctionUnspecificInverterErrors
    {
        Configuration = 1,
        NotReachable = (int)Inverter.FunctionUnspecificErrors.NotReachable,
        SolarInverterSpecificError = 3,
        BatteryInverterSpecificError = 4,
        WrongInverterFound = 5,
    }
}
