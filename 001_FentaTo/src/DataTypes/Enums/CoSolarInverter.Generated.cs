using System.CodeDom.Compiler;

namespace FentaTo.DataTypes.Enums
{
    /// <summary>
    /// Enumeration of supported <see cref="CoSolarInverter"/>.
    /// </summary>
    [GeneratedCode("AppGenerator.GetETSConfiguration", "1.0")]
    public enum CoSolarInverter : uint
    {
        /// <summary>
        /// Name: <c>OnOffState</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: PowerEnergyStatus (0: Off, 1: StartUp, 2:On, 3:Fault) | <c>group addresses: [0/3/0]</c>.
        /// </summary>
        CoStatusState = 300,

        /// <summary>
        /// Name: <c>Power Status Inverter</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: PowerStatus kWh, | <c>group addresses: [0/3/1]</c>.
        /// </summary>
        CoStatusPowerTotal = 301,

        /// <summary>
        /// Name: <c>Energy Status Invtertor</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: EnergyStatus kWh, | <c>group addresses: [0/3/2]</c>.
        /// </summary>
        CoStatusEnergyTotal = 302,

        /// <summary>
        /// Name: <c>Temperature Status Inverter</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: TemperatureStatus °C, | <c>group addresses: [0/3/3]</c>.
        /// </summary>
        CoStatusInternalTemperature = 303,

        /// <summary>
        /// Name: <c>serial number</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: SerialNumberStatus | <c>group addresses: [0/3/16]</c>.
        /// </summary>
        CoStatusSerialNumber = 316,

        /// <summary>
        /// Name: <c>firmware version</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: FirmwareVersionStatus | <c>group addresses: [0/3/17]</c>.
        /// </summary>
        CoStatusFirmwareVersion = 317,

        /// <summary>
        /// Name: <c>active Error Status</c><br />
        /// Function: <c>Status - Error</c><br />
        /// EtsValue: ErrorStatus | <c>group addresses: [0/3/18]</c>.
        /// </summary>
        CoStatusErrorActive = 318,

        /// <summary>
        /// Name: <c>last ErrorMessage Status</c><br />
        /// Function: <c>Status - Error</c><br />
        /// EtsValue: ErrorMessageStatus | <c>group addresses: [0/3/19]</c>.
        /// </summary>
        CoStatusLastErrorMessage = 319,
    }
}
