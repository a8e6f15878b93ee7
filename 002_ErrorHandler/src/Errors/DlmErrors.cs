namespace ErrorHandler.Errors
{
    /// <summary>
    /// These values name errors for ZalveLorError. The priority between them is set by
    /// GetCurrentErrorState, not by these numbers.
    /// </summary>
    public enum DlmErrors
    {
        NoError = 0,
        SmartMeterTimeout = 1,
        InvalidCurrent = 2,
        OverCurrent = 3,
        LoadImbalance = 4,
        SmartMeterValuesMissing = 5,
    }
}
