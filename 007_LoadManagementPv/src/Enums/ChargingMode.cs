/*
 * Charging modes as uint bit flags, so Power and Eco can combine into the value 3.
 */
namespace LoadManagementPv.Enums;

using System;

[Flags]
public enum ChargingMode : uint
{
    Power = 1,
    Eco = 2
}
