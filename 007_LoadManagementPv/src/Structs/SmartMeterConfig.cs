/*
 * Smart meter settings; Timeout is the time span passed to the timeout supervisor at init.
 */
namespace LoadManagementPv.Structs;

using System;

public struct SmartMeterConfig
{
    public TimeSpan Timeout;
}
