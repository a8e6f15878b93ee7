/*
 * Wraps a float percentage and orders it through IComparable; it also offers exact equality and
 * text output with a percent sign.
 */
using System;

namespace UnitValues
{
    public class PercentageValue : IComparable
    {
        public float Value { get; }

        public PercentageValue(float value)
        {
            this.Value = value;
        }

        public int CompareTo(object obj)
        {
            // A null argument sorts before this value; any argument that is not a PercentageValue
            // throws an ArgumentException.
            if (obj == null) return 1;

            PercentageValue perVal1 = obj as PercentageValue;
            if (perVal1 != null)
                return this.Value.CompareTo(perVal1.Value);
            else
                throw new ArgumentException("Object is not a PercentageValue");
        }

        public override bool Equals(object obj)
        {
            if (!(obj is PercentageValue))
            {
                return false;
            }

            // Exact float comparison with no tolerance; float.Equals counts NaN as equal to NaN.
            return this.Value.Equals(((PercentageValue)obj).Value);
        }

        public override string ToString()
        {
            return $"{this.Value} %";
        }
    }
}
