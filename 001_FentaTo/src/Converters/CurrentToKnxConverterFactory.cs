/*
 * Maps an ETS current-DPT code byte to the converter that formats outgoing current values for KNX,
 * and logs the chosen DPT.
 */
using log4net;
using System;

namespace FentaTo.Converters
{
    public static class CurrentToKnxConverterFactory
    {
        /// <summary>
        /// Log singleton.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CurrentToKnxConverterFactory).FullName);

        public static CurrentValueToKnxValue Build(byte etsCurrentDptCode)
        {
            // The numbering is local to this factory: 0 is 14.019 in ampere, while 1 (7.012) and 2
            // (9.021) are both in milliampere. Any other byte throws ArgumentOutOfRangeException.
            switch (etsCurrentDptCode)
            {
                case 0:
                    Logger.Info("DPT 14.019 detected: send current as 'A'");
                    return new CurrentValueToKnx14_019();
                case 1:
                    Logger.Info("DPT 7.012 detected: send energy as 'mA'");
                    return new CurrentValueToKnx7_012();
                case 2:
                    Logger.Info("DPT 9.021 detected: send energy as 'mA'");
                    return new CurrentValueToKnx9_021();
                default:
                    throw new ArgumentOutOfRangeException(nameof(etsCurrentDptCode), etsCurrentDptCode, null);
            }
        }
    }
}
