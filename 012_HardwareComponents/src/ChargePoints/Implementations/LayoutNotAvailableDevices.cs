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

    public class ChargePointABB : LayoutNotAvailableDevice
    {
        public ChargePointABB(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointAbbTerraAc : LayoutNotAvailableDevice
    {
        public ChargePointAbbTerraAc(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointABL : LayoutNotAvailableDevice
    {
        public ChargePointABL(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointEbee : LayoutNotAvailableDevice
    {
        public ChargePointEbee(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointMennekes_XtraPremium : LayoutNotAvailableDevice
    {
        public ChargePointMennekes_XtraPremium(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointMennekes_Professional : LayoutNotAvailableDevice
    {
        public ChargePointMennekes_Professional(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointMennekesAmtronCompact : LayoutNotAvailableDevice
    {
        public ChargePointMennekesAmtronCompact(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointMennekesAmtron4You300 : LayoutNotAvailableDevice
    {
        public ChargePointMennekesAmtron4You300(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointStoehr : LayoutNotAvailableDevice
    {
        public ChargePointStoehr(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointHeidelbergConnectHome : LayoutNotAvailableDevice
    {
        public ChargePointHeidelbergConnectHome(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointEweGoSmart : LayoutNotAvailableDevice
    {
        public ChargePointEweGoSmart(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointSchneiderEvLink : LayoutNotAvailableDevice
    {
        public ChargePointSchneiderEvLink(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointSchrackIChargeCion : LayoutNotAvailableDevice
    {
        public ChargePointSchrackIChargeCion(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointSchrackIChargeCionPro : LayoutNotAvailableDevice
    {
        public ChargePointSchrackIChargeCionPro(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointGozalveLorrGeminiFlex : LayoutNotAvailableDevice
    {
        public ChargePointGozalveLorrGeminiFlex(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointWaltherWerke_SmartEvo : LayoutNotAvailableDevice
    {
        public ChargePointWaltherWerke_SmartEvo(ChargePointParameters parameters) : base(parameters)
        {
        }
    }

    public class ChargePointSpelsbergWallboxSmartPro : LayoutNotAvailableDevice
    {
        public ChargePointSpelsbergWallboxSmartPro(ChargePointParameters parameters) : base(parameters)
        {
        }
    }
}
