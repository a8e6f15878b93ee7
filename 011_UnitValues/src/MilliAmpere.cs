/*
 * A current value fixed to the MilliAmpere unit, which exposes shared Zero and NaN instances.
 */
namespace UnitValues
{
    public class MilliAmpere : CurrentValue
    {
        public MilliAmpere(double value) : base(value, CurrentUnit.MilliAmpere)
        {
        }

        public static readonly MilliAmpere Zero = new(0.0);
        public static readonly MilliAmpere NaN = new(double.NaN);
    }
}
