/*
 * Kinds of load management error: smart meter timeout or missing values, overcurrent, and load
 * imbalance.
 */
namespace LoadManagementPv.Enums;


public enum ErrorType
{
    SmartMeterTimeout,
    SmartMeterValuesMissing,
    OverCurrent,
    LoadImbalanceExceeded,
}
