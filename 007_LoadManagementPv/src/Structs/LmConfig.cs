/*
 * Holds the load-management settings as an immutable value record built with init setters, and
 * derives the current the load may draw from the fuse and reserve values.
 */
using System;
using System.Collections.Generic;
using LoadManagementPv.Enums;
using UnitValues;

namespace LoadManagementPv.Structs;

public readonly record struct LmConfig
{
    public LoadManagementMode Mode { get; init; }
    public CurrentValue ProtectionPathFuse { get; init; }
    public CurrentValue LoadReserve { get; init; }
    public IList<ChargingMode> AllowedChargingModes { get; init; }
    public SmartMeterConfig SmartMeterConfiguration { get; init; }
    public NumberOfPhases NumberOfPhases { get; init; }
    public CurrentValue MaxLoadImbalance { get; init; }
    public bool LoadPeakManagementIsActive { get; init; }
    public TimeSpan EcoLayerInterruptionDelay { get; init; }
    public BatteryMode BatteryMode { get; init; }
    
    public CurrentValue GetMaxCurrent()
    {
        // Subtracts the reserve from the fuse rating, so a 32 A fuse with a 4 A reserve yields 28
        // A.
        return ProtectionPathFuse - LoadReserve;
    }
}
