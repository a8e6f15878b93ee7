using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;
using System.Collections.Generic;

namespace HardwareInverter.SunSpec.Definitions.Status
{
    /// <summary>
    /// Every known battery charge state maps to Available. Any unmapped raw value becomes Unknown.
    /// </summary>
    public sealed class BatteryChargeStatusMapping : ValueMapping<SunSpecBatteryChargeStatus, InverterStatus>
    {
        public BatteryChargeStatusMapping() : base(
            new Dictionary<SunSpecBatteryChargeStatus, InverterStatus>
            {
                { SunSpecBatteryChargeStatus.Offline, InverterStatus.Available },
                { SunSpecBatteryChargeStatus.Throttle, InverterStatus.Available },
                { SunSpecBatteryChargeStatus.On, InverterStatus.Available },
                { SunSpecBatteryChargeStatus.Discharging, InverterStatus.Available },
                { SunSpecBatteryChargeStatus.Charging, InverterStatus.Available },
                { SunSpecBatteryChargeStatus.Empty, InverterStatus.Available },
                { SunSpecBatteryChargeStatus.Full, InverterStatus.Available },
            },
            defaultValue: InverterStatus.Unknown)
        { }
    }
}
