using UnitValues;

namespace FentaTo.Converters
{
    /// <summary>
    /// Combines separate purchase and feed-in readings into one net value: purchase minus feed-in.
    /// </summary>
    public class PowerValueInputModifier
    {
        private readonly bool _invertPower;

        // Helper object to retain the feed in part of the power value
        private PowerValue _feedIn = PowerValue.PowerNaN;
        /// <summary>
        /// Both start as NaN, so the result stays NaN until each required input has been received
        /// at least once.
        /// </summary>
        private PowerValue _purchase = PowerValue.PowerNaN;

        public PowerValueInputModifier(bool invertPowerValue, bool feedInRequired)
        {
            _invertPower = invertPowerValue;

            // When no feed-in object is configured, feed-in is fixed at zero so that purchase
            // alone produces a result.
            if (!feedInRequired)
            {
                _feedIn = PowerValue.PowerZero;
            }
        }

        // Because the total power is provided by two KNX values, the order is important here.
        public PowerValue ConvertPowerFeedIn(PowerValue value)
        {
            _feedIn = value;
            // Returns the net value using the most recent purchase reading, for example 3 kW - 1
            // kW = 2 kW.
            return _purchase - _feedIn;
        }

        // Because the total power is provided by two KNX values, the order is important here.
        public PowerValue ConvertPower(PowerValue value)
        {
            // Inversion applies only to purchase, not to feed-in.
            _purchase = _invertPower ? value.Invert(true) : value;
            return _purchase - _feedIn;
        }
    }
}
