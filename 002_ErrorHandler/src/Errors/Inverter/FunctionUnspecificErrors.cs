/*
 * Public inverter error numbers, copied into InverterErrors and partly into the internal enum.
 */
namespace ErrorHandler.Errors.Inverter
{
    public enum FunctionUnspecificErrors
    {
        WrongComponentFound = 1,
        NotReachable = 2,
        SolarInverterSpecificError = 6,
        BatteryInverterSpecificError  = 7,
    }
}
