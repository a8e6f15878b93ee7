/*
 * Takes the allowed charging modes and exposes the active one; a request to change the active mode
 * returns a bool.
 */
namespace LoadManagementPv.Interfaces;

using Enums;

public interface IChargingModeFilter
{
    IList<ChargingMode> AllowedChargingModes { set; }

    ChargingMode ActiveChargingMode { get; }

    bool SetActiveChargingMode(ChargingMode chargingMode);
}
