/*
 * Chooses how outgoing energy values are encoded for KNX from an ETS code byte, and logs the
 * choice.
 */
using log4net;
using System;

namespace FentaTo.Converters
{
    public static class EnergyToKnxConverterFactory
    {
        /// <summary>
        /// Log singleton.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(EnergyToKnxConverterFactory).FullName);

        public static EnergyValueToKnxValue Build(byte etsEnergyDptCode)
        {
            // 0 selects 13.013 in kilowatt-hours and 1 selects 13.010 in watt-hours, the same
            // numbering KnxToEnergyConverterFactory uses; other bytes throw.
            switch (etsEnergyDptCode)
            {
                case 0:
                    Logger.Info("DPT 13.013 detected: send energy as 'kWh'");
                    return new EnergyValueToKnx13_013();
                case 1:
                    Logger.Info("DPT 13.010 detected: send energy as 'Wh'");
                    return new EnergyValueToKnx13_010();
                default:
                    throw new ArgumentOutOfRangeException(nameof(etsEnergyDptCode), etsEnergyDptCode, null);
            }
        }
    }
}
