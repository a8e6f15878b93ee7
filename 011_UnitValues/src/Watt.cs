/*
 * A power value fixed to the Watt unit, with shared Zero and NaN instances.
 */
namespace UnitValues
{
    public class Watt : PowerValue
    {
        public Watt(double value) : base(value, PowerUnit.Watt)
        {
        }

        public static readonly Watt Zero = new(0.0);
        public static readonly Watt NaN = new(double.NaN);
    }
}
