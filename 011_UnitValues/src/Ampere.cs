/*
 * A current value fixed to the Ampere unit, with shared Zero and NaN instances.
 */
namespace UnitValues
{
    public class Ampere : CurrentValue
    {
        public Ampere(double value) : base(value, CurrentUnit.Ampere)
        {
        }

        public static readonly Ampere Zero = new(0.0);
        public static readonly Ampere NaN = new(double.NaN);
    }
}
