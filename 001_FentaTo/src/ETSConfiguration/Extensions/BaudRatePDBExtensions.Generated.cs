using Settings = ModbusCommunicationManager.Settings;

namespace FentaTo.ETSConfiguration.Extensions
{
    using System;
    using System.CodeDom.Compiler;

    [GeneratedCode("AppGenerator.GetETSConfiguration", "1.0")]
    public static class BaudRatePDBExtensions
    {
        public static Settings.SupportedBaudrates AsSupportedBaudrates(this EtsChargePoint.BaudRatePDB @this)
        {
            return @this switch
            {
                EtsChargePoint.BaudRatePDB.B2400 => Settings.SupportedBaudrates.Baud_2400,
                EtsChargePoint.BaudRatePDB.B4800 => Settings.SupportedBaudrates.Baud_4800,
                EtsChargePoint.BaudRatePDB.B9600 => Settings.SupportedBaudrates.Baud_9600,
                EtsChargePoint.BaudRatePDB.B19200 => Settings.SupportedBaudrates.Baud_19200,
                EtsChargePoint.BaudRatePDB.B38400 => Settings.SupportedBaudrates.Baud_38400,
                EtsChargePoint.BaudRatePDB.B57600 => Settings.SupportedBaudrates.Baud_57600,
                EtsChargePoint.BaudRatePDB.B115200 => Settings.SupportedBaudrates.Baud_115200,
                _ => throw new ArgumentOutOfRangeException(nameof(@this), @this, null),
            };
        }
    }
}
