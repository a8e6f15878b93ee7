/*
 * A power value fixed to the KiloWatt unit, with shared Zero and NaN instances.
 */
namespace UnitValues
{
    public class KiloWatt : PowerValue
    {
        public KiloWatt(double value) : base(value, PowerUnit.KiloWatt)
        {
        }

        public static readonly KiloWatt Zero = new(0.0);
        public static readonly KiloWatt NaN = new(double.NaN);
    }
}
