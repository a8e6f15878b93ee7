/*
 * Picks the decoder for incoming KNX energy values from an ETS code byte, and logs which DPT was
 * detected.
 */
using log4net;
using System;

namespace FentaTo.Converters
{
    public static class KnxToEnergyConverterFactory
    {
        /// <summary>
        /// Log singleton.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(KnxToEnergyConverterFactory).FullName);

        public static KnxValueToEnergyValue Build(byte etsEnergyDptCode)
        {
            // Byte 0 reads values as kilowatt-hours and byte 1 as watt-hours; any other byte
            // throws ArgumentOutOfRangeException.
            switch (etsEnergyDptCode)
            {
                case 0:
                    Logger.Info("DPT 13.013 detected: send energy as 'kWh'");
                    return new KnxValueToKiloWattHour();
                case 1:
                    Logger.Info("DPT 13.010 detected: send energy as 'Wh'");
                    return new KnxValueToWattHour();
                default:
                    throw new ArgumentOutOfRangeException(nameof(etsEnergyDptCode), etsEnergyDptCode, null);
            }
        }
    }
}
