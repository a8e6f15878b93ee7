using ErrorHandler.Interfaces;

namespace FentaTo
{
    /// <summary>
    /// Structure containing collections of device error handlers to be provided to the ZalveLorII application.
    /// </summary>
    public struct ZalveLorIIErrorHandlers
    {
        /// <summary>
        /// Error handler gateway.
        /// </summary>
        public IErrorHandlerGateway Gateway;

        /// <summary>
        /// Error handlers of charge points.
        /// </summary>
        public IErrorHandlerChargePoint[] ChargePoints;

        /// <summary>
        /// Error handlers of solar inverters.
        /// </summary>
        public IErrorHandlerInverter[] SolarInverters;

        /// <summary>
        /// Error handler of the battery inverter.
        /// </summary>
        public IErrorHandlerInverter BatteryInverter;

        /// <summary>
        /// Starts with empty arrays rather than null so that the collections can be enumerated
        /// before any handler is assigned; the single handlers stay null.
        /// </summary>
        public ZalveLorIIErrorHandlers()
        {
            Gateway = null;
            ChargePoints = new IErrorHandlerChargePoint[0];
            SolarInverters = new IErrorHandlerInverter[0];
            BatteryInverter = null;
        }
    }
}
