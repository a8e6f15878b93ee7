using System.CodeDom.Compiler;

namespace FentaTo.DataTypes.Enums
{
    /// <summary>
    /// Enumeration of supported <see cref="CoChargePoint"/>.
    /// </summary>
    [GeneratedCode("AppGenerator.GetETSConfiguration", "1.0")]
    public enum CoChargePoint : uint
    {
        /// <summary>
        /// Name: <c>Status Operating</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargePointState (0:Operating, 1:Occupied Preparing, 2:Occupied Charging, 3:Charging completed, 4:Faulted, 5:Unknown), | <c>group addresses: [0/0/50]</c>.
        /// </summary>
        CoStatusChargePointState = 50,

        /// <summary>
        /// Name: <c>Status EV connected</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ElectricVehicleConnected | <c>group addresses: [0/0/51]</c>.
        /// </summary>
        CoStatusElectricVehicleConnected = 51,

        /// <summary>
        /// Name: <c>Status EV charging</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ElectricVehicleCharging | <c>group addresses: [0/0/52]</c>.
        /// </summary>
        CoStatusElectricVehicleCharging = 52,

        /// <summary>
        /// Name: <c>Status charging completed</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargingCompleted | <c>group addresses: [0/0/53]</c>.
        /// </summary>
        CoStatusChargingCompleted = 53,

        /// <summary>
        /// Name: <c>Control Start/Stop loading</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: StartStopLoading | <c>group addresses: [0/0/54]</c>.
        /// </summary>
        CoControlStartStopLoading = 54,

        /// <summary>
        /// Name: <c>Control charging interruption</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: ChargingInterruption | <c>group addresses: [0/0/55]</c>.
        /// </summary>
        CoControlChargingInterruption = 55,

        /// <summary>
        /// Name: <c>Status charging interruption</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargingInterruption | <c>group addresses: [0/0/56]</c>.
        /// </summary>
        CoStatusChargingInterruption = 56,

        /// <summary>
        /// Name: <c>Control unlock plug</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: UnlockPlug | <c>group addresses: [0/0/59]</c>.
        /// </summary>
        CoControlUnlockPlug = 59,

        /// <summary>
        /// Name: <c>Control charge current setpoint</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: ChargeCurrentSetpoint A, | <c>group addresses: [0/0/60]</c>.
        /// </summary>
        CoControlChargeCurrentSetpoint = 60,

        /// <summary>
        /// Name: <c>Status charge current setpoint</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargeCurrentSetpoint A, | <c>group addresses: [0/0/61]</c>.
        /// </summary>
        CoStatusChargeCurrentSetpoint = 61,

        /// <summary>
        /// Name: <c>Status charge current Sum</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargeCurrentSum A, | <c>group addresses: [0/0/62]</c>.
        /// </summary>
        CoStatusChargeCurrentSum = 62,

        /// <summary>
        /// Name: <c>Status charge current L1</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargeCurrentL1 A, | <c>group addresses: [0/0/63]</c>.
        /// </summary>
        CoStatusChargeCurrentL1 = 63,

        /// <summary>
        /// Name: <c>Status charge current L2</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargeCurrentL2 A, | <c>group addresses: [0/0/64]</c>.
        /// </summary>
        CoStatusChargeCurrentL2 = 64,

        /// <summary>
        /// Name: <c>Status charge current L3</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargeCurrentL3 A, | <c>group addresses: [0/0/65]</c>.
        /// </summary>
        CoStatusChargeCurrentL3 = 65,

        /// <summary>
        /// Name: <c>Status charge power Sum</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargePowerSum kW or W, | <c>group addresses: [0/0/66]</c>.
        /// </summary>
        CoStatusChargePowerSum = 66,

        /// <summary>
        /// Name: <c>Status charge power L1</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargePowerL1 kW or W, | <c>group addresses: [0/0/67]</c>.
        /// </summary>
        CoStatusChargePowerL1 = 67,

        /// <summary>
        /// Name: <c>Status charge power L2</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargePowerL2 kW or W, | <c>group addresses: [0/0/68]</c>.
        /// </summary>
        CoStatusChargePowerL2 = 68,

        /// <summary>
        /// Name: <c>Status charge power L3</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargePowerL1 kW or W, | <c>group addresses: [0/0/69]</c>.
        /// </summary>
        CoStatusChargePowerL3 = 69,

        /// <summary>
        /// Name: <c>Status energy last charge</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargeEnergyLastCharge kWh or Wh, | <c>group addresses: [0/0/74]</c>.
        /// </summary>
        CoStatusChargeEnergyLastCharge = 74,

        /// <summary>
        /// Name: <c>Status energy total</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargeEnergyTotal kWh or Wh, | <c>group addresses: [0/0/75]</c>.
        /// </summary>
        CoStatusChargeEnergyTotal = 75,

        /// <summary>
        /// Name: <c>Status start time</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargeStartTime | <c>group addresses: [0/0/76]</c>.
        /// </summary>
        CoStatusChargeStartTime = 76,

        /// <summary>
        /// Name: <c>Status end time</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargeEndTime | <c>group addresses: [0/0/77]</c>.
        /// </summary>
        CoStatusChargeEndTime = 77,

        /// <summary>
        /// Name: <c>Status duration</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ChargeDuration s, | <c>group addresses: [0/0/78]</c>.
        /// </summary>
        CoStatusChargeDuration = 78,

        /// <summary>
        /// Name: <c>Status EV Id</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ElectricVehicleId | <c>group addresses: [0/0/79]</c>.
        /// </summary>
        CoStatusElectricVehicleId = 79,

        /// <summary>
        /// Name: <c>Status serialnumber</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: SerialNumberStatus | <c>group addresses: [0/0/80]</c>.
        /// </summary>
        CoStatusChargePointSerialNumber = 80,

        /// <summary>
        /// Name: <c>Status firmware version</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: FirmwareVersionStatus | <c>group addresses: [0/0/81]</c>.
        /// </summary>
        CoStatusChargePointFirmwareVersion = 81,

        /// <summary>
        /// Name: <c>Status temperature</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: TemperatureStatus °C, | <c>group addresses: [0/0/82]</c>.
        /// </summary>
        CoStatusInternalTemperature = 82,

        /// <summary>
        /// Name: <c>Status temperature</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: TemperatureStatus   = Not ok, = Ok, | <c>group addresses: [0/0/83]</c>.
        /// </summary>
        CoStatusTemperatureAlert = 83,

        /// <summary>
        /// Name: <c>Status RFID tag</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: RFIDTag | <c>group addresses: [0/0/84]</c>.
        /// </summary>
        CoStatusRFIDTag = 84,

        /// <summary>
        /// Name: <c>Control boost</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: BoostStartStop | <c>group addresses: [0/0/85]</c>.
        /// </summary>
        CoControlBoost = 85,

        /// <summary>
        /// Name: <c>Status boost</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: BoostStartStop | <c>group addresses: [0/0/86]</c>.
        /// </summary>
        CoStatusBoost = 86,

        /// <summary>
        /// Name: <c>Control priority</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: Priority (0:normal, 1:low, 2:High), | <c>group addresses: [0/0/87]</c>.
        /// </summary>
        CoControlPriority = 87,

        /// <summary>
        /// Name: <c>Status priority</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: Priority (0:normal, 1:low, 2:High), | <c>group addresses: [0/0/88]</c>.
        /// </summary>
        CoStatusPriority = 88,

        /// <summary>
        /// Name: <c>Control phase switching</c><br />
        /// Function: <c>Control</c><br />
        /// EtsValue: PhaseSwitching (0:Three phases, 1:Single phase), | <c>group addresses: [0/0/89]</c>.
        /// </summary>
        CoControlPhaseSwitching = 89,

        /// <summary>
        /// Name: <c>Status phase switching</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: PhaseSwitching (0:Three phases, 1:Single phase), | <c>group addresses: [0/0/90]</c>.
        /// </summary>
        CoStatusPhaseSwitching = 90,

        /// <summary>
        /// Name: <c>Status external contactor states</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ExternalContactorStates | <c>group addresses: [0/0/91]</c>.
        /// </summary>
        CoStatusExternalContactor = 91,

        /// <summary>
        /// Name: <c>active Error Status</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ErrorStatus | <c>group addresses: [0/0/94]</c>.
        /// </summary>
        CoStatusErrorActive = 94,

        /// <summary>
        /// Name: <c>last Error Message</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ErrorMessage | <c>group addresses: [0/0/95]</c>.
        /// </summary>
        CoStatusLastErrorMessage = 95,

        /// <summary>
        /// Name: <c>Error Message 1</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ErrorMessage1 | <c>group addresses: [0/0/96]</c>.
        /// </summary>
        CoStatusErrorMessage1 = 96,

        /// <summary>
        /// Name: <c>Error Message 2</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ErrorMessage2 | <c>group addresses: [0/0/97]</c>.
        /// </summary>
        CoStatusErrorMessage2 = 97,

        /// <summary>
        /// Name: <c>Error Message 3</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ErrorMessage3 | <c>group addresses: [0/0/98]</c>.
        /// </summary>
        CoStatusErrorMessage3 = 98,

        /// <summary>
        /// Name: <c>Error Message 4</c><br />
        /// Function: <c>Status</c><br />
        /// EtsValue: ErrorMessage4 | <c>group addresses: [0/0/99]</c>.
        /// </summary>
        CoStatusErrorMessage4 = 99,
    }
}
