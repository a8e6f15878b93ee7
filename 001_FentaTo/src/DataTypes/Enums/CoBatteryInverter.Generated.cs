using System.CodeDom.Compiler;

namespace FentaTo.DataTypes.Enums
{
    /// <summary>
    /// Enumeration of supported <see cref="CoBatteryInverter"/>.
    /// </summary>
    [GeneratedCode("AppGenerator.GetETSConfiguration", "1.0")]
    public enum CoBatteryInverter : uint
    {
        /// <summary>
        /// Name: <c>Charge/Discharge State</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: State (0:Inverter Manager, 1:External), | <c>group addresses: [1/1/56]</c>.
        /// </summary>
        CoStatusState = 400,

        /// <summary>
        /// Name: <c>SoC</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: Soc (%) = Scaling*kWh, | <c>group addresses: [1/1/57]</c>.
        /// </summary>
        CoStatusSoC = 401,

        /// <summary>
        /// Name: <c>Power Status</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: PowerStatus kWh, | <c>group addresses: [1/1/58]</c>.
        /// </summary>
        CoStatusPowerTotal = 402,

        /// <summary>
        /// Name: <c>Charged energy Status</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: EnergyStatus kWh, | <c>group addresses: [1/1/59]</c>.
        /// </summary>
        CoStatusEnergyCharged = 403,

        /// <summary>
        /// Name: <c>Discharged energy Status</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: EnergyStatus kWh, | <c>group addresses: [1/1/60]</c>.
        /// </summary>
        CoStatusEnergyDischarged = 404,

        /// <summary>
        /// Name: <c>Serialnumber Status</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: SerialNumberStatus | <c>group addresses: [1/1/72]</c>.
        /// </summary>
        CoStatusSerialNumber = 416,

        /// <summary>
        /// Name: <c>Firmwareversion Status</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: FirmwareVersionStatus | <c>group addresses: [1/1/73]</c>.
        /// </summary>
        CoStatusFirmwareVersion = 417,

        /// <summary>
        /// Name: <c>active Error Status</c><br />
        /// Function: <c>Status - Error</c><br />
        /// EtsValue: ErrorStatus | <c>group addresses: [1/1/74]</c>.
        /// </summary>
        CoStatusErrorActive = 418,

        /// <summary>
        /// Name: <c>lastErrorMessage Status</c><br />
        /// Function: <c>Status - Error</c><br />
        /// EtsValue: errorMessage | <c>group addresses: [1/1/75]</c>.
        /// </summary>
        CoStatusLastErrorMessage = 419,
    }
}
