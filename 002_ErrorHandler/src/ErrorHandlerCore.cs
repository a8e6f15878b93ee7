/*
 * Defines numeric codes for charge point and external meter errors, many copied from the public
 * error enums so both use the same numbers. The codes are grouped by range: 0 means no error, 0-99
 * charge point, 100-199 external meter, and 200 or more function specific.
 */
namespace ErrorHandler
{
    public enum ChargePointErrorsInternal : ushort
    {
        // no error
        NoError = 0,

        // function unspecific charge point errors (0-99)
        WrongChargerFound = (ushort)Errors.ChargePointCore.FunctionUnspecificErrors.WrongComponentFound,
        NotReachable = (ushort)Errors.ChargePointCore.FunctionUnspecificErrors.NotReachable,
        Communication = (ushort)Errors.FunctionSpecificErrors.Communication,
        OperationCurrentlyNotPossible = (ushort)Errors.FunctionSpecificErrors.OperationCurrentlyNotPossible,
        ValueOutOfRange = (ushort)Errors.FunctionSpecificErrors.ValueOutOfRange,
        ChargePointSpecificError = (ushort)Errors.ChargePointCore.FunctionUnspecificErrors.ChargePointSpecificError,
        CloudError = (ushort)Errors.ChargePointCore.FunctionUnspecificErrors.CloudError,
        Configuration = 99,

        // errors external electric meter (100-199)
        ConfigurationExternalElectricMeter = 199,
        NotReachableExternalElectricMeter = (ushort)Errors.ExternalElectricMeter.FunctionUnspecificErrors.NotReachable,
        CommunicationExternalElectricMeter = 103,
        ExternalElectricMeterSpecificError = (ushort)Errors.ExternalElectricMeter.FunctionUnspecificErrors.ComponentSpecificError,

        // function specific errors (200 +)
        LoadManagementInvalidCurrent = 200
    }

    /// <summary>
    /// ErrorHasher.GetHash adds these values 1-3 to the ErrorClass number. Hashes for fixed errors
    /// add 4 instead, so the two kinds of key never meet.
    /// </summary>
    public enum ErrorToOperationRelationship
    {
        Read = 1,
        Write = 2,
        Parse = 3
    }
}
