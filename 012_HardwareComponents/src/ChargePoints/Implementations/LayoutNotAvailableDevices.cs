using System;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// A station type the app offers whose vendor register layout is not available to this library:
    /// initialising its Modbus connection throws NotSupportedException, which the app records as a
    /// configuration error of the slot. No layout is invented for it.
    /// </summary>
    public abstract class LayoutNotAvailableDevice : ModbusChargePointDevice
    {
        protected LayoutNotAvailableDevice(ChargePointParameters parameters) : base(parameters)
        {
        }

        protected override bool LayoutAvailable => false;

        internal override (string SerialNumber, string FirmwareVersion) Identify() => throw new NotSupportedException();

        protected override void ReadState(DeviceReading reading) => throw new NotSupportedException();

        internal override void WriteCurrent(CurrentValue current) => throw new NotSupportedException();
    }

    public class ChargePointStoehr : LayoutNotAvailableDevice
    {
        public ChargePointStoehr(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointSchrackIChargeCionPro : LayoutNotAvailableDevice
    {
        public ChargePointSchrackIChargeCionPro(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
