namespace ErrorHandler.Errors
{
    /// <summary>
    /// ZalveLorError assigns the severities, and that severity decides which initialization error
    /// is kept.
    /// </summary>
    public enum InitializationErrors
    {
        NoChargerConfigured = 0,
        ChargerConfigInvalid = 1,
        ExternalElectricMeterConfigInvalid = 2,
        InverterConfigInvalid = 3,
        DynamicLoadManagementMissingAssociation = 4,
        ContactSupport = 5
    }
}
