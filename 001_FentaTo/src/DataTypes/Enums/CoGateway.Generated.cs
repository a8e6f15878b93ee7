using System.CodeDom.Compiler;

namespace FentaTo.DataTypes.Enums
{
    /// <summary>
    /// Enumeration of supported <see cref="CoGateway"/>.
    /// </summary>
    [GeneratedCode("AppGenerator.GetETSConfiguration", "1.0")]
    public enum CoGateway : uint
    {
        /// <summary>
        /// Name: <c>Control DSO</c><br />
        /// Function: <c>Control DSO contact</c><br />
        /// EtsValue: DistributionOperatorInterruption | <c>group addresses: [0/0/1]</c>.
        /// </summary>
        CoControlDistributionSystemOperatorInterruption = 1,

        /// <summary>
        /// Name: <c>DSO interruption state</c><br />
        /// Function: <c>Status DSO</c><br />
        /// EtsValue: StatusDistributionOperatorInterruption State (0:Disabled, 1:Enabled) | <c>group addresses: [0/0/2]</c>.
        /// </summary>
        CoStatusDistributionSystemOperatorInterruption = 2,

        /// <summary>
        /// Name: <c>active Error Status</c><br />
        /// Function: <c>Status - Error</c><br />
        /// EtsValue: ErrorStatus | <c>group addresses: [0/0/8]</c>.
        /// </summary>
        CoStatusGatewayErrorActive = 8,

        /// <summary>
        /// Name: <c>lastErrorMessage Status</c><br />
        /// Function: <c>Status Error</c><br />
        /// EtsValue: ErrorMessage | <c>group addresses: [0/0/9]</c>.
        /// </summary>
        CoStatusGatewayLastErrorMessage = 9,

        /// <summary>
        /// Name: <c>Power current L1</c><br />
        /// Function: <c>Power current</c><br />
        /// EtsValue: PowerCurrentL1 kW or W, | <c>group addresses: [0/0/35]</c>.
        /// </summary>
        CoStatusInverterCurrentL1 = 35,

        /// <summary>
        /// Name: <c>Power current L2</c><br />
        /// Function: <c>Power current</c><br />
        /// EtsValue: PowerCurrentL2 kW or W, | <c>group addresses: [0/0/36]</c>.
        /// </summary>
        CoStatusInverterCurrentL2 = 36,

        /// <summary>
        /// Name: <c>Power current L3</c><br />
        /// Function: <c>Power current</c><br />
        /// EtsValue: PowerCurrentL3 kW or W, | <c>group addresses: [0/0/37]</c>.
        /// </summary>
        CoStatusInverterCurrentL3 = 37,

        /// <summary>
        /// Name: <c>Power value limit L1</c><br />
        /// Function: <c>Power</c><br />
        /// EtsValue: PowerLimitL1 kW or W, | <c>group addresses: [0/0/38]</c>.
        /// </summary>
        CoStatusInverterPowerL1 = 38,

        /// <summary>
        /// Name: <c>Power value limit L2</c><br />
        /// Function: <c>Power</c><br />
        /// EtsValue: PowerLimitL2 kW or W, | <c>group addresses: [0/0/39]</c>.
        /// </summary>
        CoStatusInverterPowerL2 = 39,

        /// <summary>
        /// Name: <c>Power value limit L3</c><br />
        /// Function: <c>Power</c><br />
        /// EtsValue: PowerLimitL3 kW or W, | <c>group addresses: [0/0/40]</c>.
        /// </summary>
        CoStatusInverterPowerL3 = 40,
    }
}
