/*
 * Maps each of the seven listed SunSpec battery charge statuses to InverterStatus.Available, and
 * gives the base ValueMapping Unknown as the default assigned value for any other status.
 */
using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;
using System.Collections.Generic;

namespace HardwareInverter.SunSpec.Definitions.Status
{
    public sealed class BatteryChargeStatusMapping : ValueMapping<SunSpecBatteryChargeStatus, InverterStatus>
    {
        /// <summary>
        /// Every key maps to the same value, so which charge state is reported never changes the
        /// result; only a status missing from this table gives a different one.
        /// </summary>
        public BatteryChargeStatusMapping() : base(
            new Dictionary<SunSpecBatteryChargeStatus, InverterStatus>
            {
                { SunSpecBatteryChargeStatus.Off, InverterStatus.Available },
                { SunSpecBatteryChargeStatus.Holding, InverterStatus.Available },
                { SunSpecBatteryChargeStatus.Testing, InverterStatus.Available },
                { SunSpecBatteryChargeStatus.Discharging, InverterStatus.Available },
                { SunSpecBatteryChargeStatus.Charging, InverterStatus.Available },
                { SunSpecBatteryChargeStatus.Empty, InverterStatus.Available },
                { SunSpecBatteryChargeStatus.Full, InverterStatus.Available },
            },
            defaultAssignedValue: InverterStatus.Unknown)
        { }
    }
}
