/*
 * Inverter error values stored for each active error. The numbers come from the public enums, so a
 * cast from FunctionSpecificErrors keeps its number, while Configuration sits apart at 99.
 */
namespace ErrorHandler.Errors
{
    public enum InverterErrors
    {
        NoError = 0,

        // function unspecific errors
        WrongComponentFound = (int)Inverter.FunctionUnspecificErrors.WrongComponentFound,
        NotReachable = (int)Inverter.FunctionUnspecificErrors.NotReachable,
        Communication = (int)FunctionSpecificErrors.Communication,
        SolarInverterSpecificError= (int)Inverter.FunctionUnspecificErrors.SolarInverterSpecificError,
        BatteryInverterSpecificError = (int)Inverter.FunctionUnspecificErrors.BatteryInverterSpecificError,
        Configuration = 99,
    }
}
