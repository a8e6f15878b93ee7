/*
 * Monitors smart meter liveness. A timeout configuration and a mode are set at init, each reading
 * is signalled through SmartMeterIsAlive, and CheckingElapsedTime is called to check the elapsed
 * time; Dead or Alive is reported through a callback.
 */
namespace LoadManagementPv.Interfaces;

using LoadManagementPv.Enums;
using LoadManagementPv.Structs;

using System;

public interface ISmartMeterTimeoutSupervisor
{
    SmartMeterConfig SmartMeterConfiguration { init; }

    LoadManagementMode LoadManagementMode { init; }

    Action<SmartMeterState> OnSmartMeterLifeStateChanged { set; }

    void StartMonitoring();

    void SmartMeterIsAlive();

    void CheckingElapsedTime();
}
