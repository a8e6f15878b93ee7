/*
 * Selects the encoder for outgoing power values from an ETS code byte, and logs the selected DPT.
 */
using log4net;
using System;

namespace FentaTo.Converters
{
    public static class PowerToKnxConverterFactory
    {
        /// <summary>
        /// Log singleton.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(PowerToKnxConverterFactory).FullName);

        public static PowerValueToKnxValue Build(byte etsPowerDptCode)
        {
            // The numbering is local to this factory: 0 means 14.056 in watts and 1 means 9.024 in
            // kilowatts. Other bytes throw ArgumentOutOfRangeException.
            switch (etsPowerDptCode)
            {
                case 0:
                    Logger.Info("DPT 14.056 detected: send power as 'W'");
                    return new PowerValueToKnx14_056();
                case 1:
                    Logger.Info("DPT 9.024 detected: send power as 'kW'");
                    return new PowerValueToKnx9_024();
                default:
                    throw new ArgumentOutOfRangeException(nameof(etsPowerDptCode), etsPowerDptCode, null);
            }
        }
    }
}
