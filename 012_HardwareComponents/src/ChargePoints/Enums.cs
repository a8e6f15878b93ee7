namespace HardwareComponents.ChargePoints
{
    public enum InterruptionState
    {
        NotInterrupted = 0,
        Interrupted = 1
    }

    public enum SelectablePhases
    {
        SinglePhase = 1,
        ThreePhase = 3
    }

    public enum OperatingState
    {
        Stop,
        Start
    }

    /// <summary>What a charge point does while the distribution system operator interrupts the grid.</summary>
    public enum GridInterruptionType
    {
        NoCharging,
        _6A_ContinueCharging
    }

    public enum CarConnection
    {
        NoCarConnected,
        CarConnected
    }

    public enum ChargingCompletedState
    {
        NotChargingCompleted = 0,
        ChargingCompleted = 1
    }

    /// <summary>Sent as its byte value to KNX (CO 50): the states the ETS list names carry its numbers (5 is its "Unknown"); the others follow after.</summary>
    public enum ChargePointStatus : byte
    {
        Available = 0,
        Preparing = 1,
        Charging = 2,
        Finishing = 3,
        Faulted = 4,
        Unavailable = 5,
        SuspendedEVSE = 6,
        SuspendedEV = 7,
        Reserved = 8,
        /// <summary>Paused, where the device does not tell whether the car or the station paused.</summary>
        Suspended = 9
    }

    /// <summary>0 means not charging.</summary>
    public enum ChargingState : uint
    {
        NotCharging = 0,
        Charging = 1
    }

    public enum TemperatureWarning
    {
        Normal,
        OverTemp
    }

    public enum ContactorState
    {
        Deactivated,
        Activated
    }
}
