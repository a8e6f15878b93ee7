using System.CodeDom.Compiler;

namespace FentaTo.DataTypes.Enums
{
    /// <summary>
    /// Enumeration of supported <see cref="CoDynamicLoadManagement"/>.
    /// </summary>
    [GeneratedCode("AppGenerator.GetETSConfiguration", "1.0")]
    public enum CoDynamicLoadManagement : uint
    {
        /// <summary>
        /// Name: <c>Control current L1</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: ControlCurrentL1, | <c>group addresses: [0/0/10]</c>.
        /// </summary>
        CoControlCurrentL1 = 10,

        /// <summary>
        /// Name: <c>Control current L2</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: ControlCurrentL2, | <c>group addresses: [0/0/11]</c>.
        /// </summary>
        CoControlCurrentL2 = 11,

        /// <summary>
        /// Name: <c>Control current L3</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: ControlCurrentL3, | <c>group addresses: [0/0/12]</c>.
        /// </summary>
        CoControlCurrentL3 = 12,

        /// <summary>
        /// Name: <c>Control active peak consumption device</c><br />
        /// Function: <c>Defines</c><br />
        /// EtsValue: PeakConsumptionDevice | <c>group addresses: [0/0/13]</c>.
        /// </summary>
        CoControlActivePeakConsumptionDevice = 13,

        /// <summary>
        /// Name: <c>Control power L1</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: POwerSetpointL1 kW or W, | <c>group addresses: [0/0/14]</c>.
        /// </summary>
        CoControlPowerL1 = 14,

        /// <summary>
        /// Name: <c>Control power L2</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: PowerSetpointL2 kW or W, | <c>group addresses: [0/0/15]</c>.
        /// </summary>
        CoControlPowerL2 = 15,

        /// <summary>
        /// Name: <c>Control power L3</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: PowerSetpointL3 kW or W, | <c>group addresses: [0/0/16]</c>.
        /// </summary>
        CoControlPowerL3 = 16,

        /// <summary>
        /// Name: <c>Control power feed-in L1</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: PowerSetpointL1 kW or W, | <c>group addresses: [0/0/17]</c>.
        /// </summary>
        CoControlPowerFeedInL1 = 17,

        /// <summary>
        /// Name: <c>Control power feed-in L2</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: PowerSetpointL2 kW or W, | <c>group addresses: [0/0/18]</c>.
        /// </summary>
        CoControlPowerFeedInL2 = 18,

        /// <summary>
        /// Name: <c>Control power feed-in L3</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: PowerSetpointL3 kW or W, | <c>group addresses: [0/0/19]</c>.
        /// </summary>
        CoControlPowerFeedInL3 = 19,

        /// <summary>
        /// Name: <c>Control Smart meter monitoring</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: SmartMeterMonitoring | <c>group addresses: [0/0/20]</c>.
        /// </summary>
        CoControlSmartMeterMonitoring = 20,

        /// <summary>
        /// Name: <c>Charging Mode</c><br />
        /// Function: <c>Select LoadManagementMode</c><br />
        /// EtsValue: ChargingMode (0:None, 1:PV, 2:V2HPV, 3:Static), | <c>group addresses: [0/0/21,22]</c>.
        /// </summary>
        ChargingMode = 21,

        /// <summary>
        /// Name: <c>Charging Mode</c><br />
        /// Function: <c>Select LoadManagementMode</c><br />
        /// EtsValue: ChargingMode (0:None, 1:PV, 2:V2HPV, 3:Static), | <c>group addresses: [0/0/21,22]</c>.
        /// </summary>
        ChargingModeState = 22,

        /// <summary>
        /// Contains the lower bound of <see cref="ChargingMode"/>
        /// </summary>
        ChargingModeMin = 21,

        /// <summary>
        /// Contains the upper bound of <see cref="ChargingModeState"/>
        /// </summary>
        ChargingModeMax = 22,
    }
}
