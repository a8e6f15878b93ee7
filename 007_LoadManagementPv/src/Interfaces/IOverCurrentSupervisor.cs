/*
 * Takes the three smart meter phase currents through setters and checks them in CheckOverCurrent;
 * overcurrent and load imbalance states are reported through separate callbacks.
 */
namespace LoadManagementPv.Interfaces;

using System;

using UnitValues;

using LoadManagementPv.Enums;

public interface IOverCurrentSupervisor
{
    CurrentValue SmartMeterCurrentL1 { set; }

    CurrentValue SmartMeterCurrentL2 { set; }

    CurrentValue SmartMeterCurrentL3 { set; }

    Action<ErrorState>? OnOverCurrentErrorStateChanged { set; }

    Action<ErrorState>? OnLoadImbalanceErrorStateChanged { set; }

    void CheckOverCurrent();
}
