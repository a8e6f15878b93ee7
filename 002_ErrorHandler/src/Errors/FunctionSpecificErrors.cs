/*
 * Operation errors. Passing NoError makes SetInverterError clear the key instead of setting it.
 */
namespace ErrorHandler.Errors
{
    public enum FunctionSpecificErrors 
    {
        NoError = 0,
        Communication = 3,
        OperationCurrentlyNotPossible = 4,
        ValueOutOfRange = 5,
    }
}
