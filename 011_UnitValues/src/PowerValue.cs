/*
 * Models an electric power as an immutable amount tagged with watt or kilowatt, with arithmetic,
 * comparisons and conversion from CurrentValue by multiplying amperes by 230. Equality, IsZero and
 * the comparison operators accept a difference below half of Difference in the left operand's
 * unit, while CompareTo compares exact watts. Sums and differences keep a shared unit and switch
 * to kilowatts when units differ, and zero operands short-circuit. IsZero is cached on first read,
 * relying on Value and Unit being fixed at construction.
 */
using System;

namespace UnitValues
{
    public class PowerValue: IComparable
    {
        private const int VoltageOnPhase = 230;
        public static readonly PowerValue PowerZero = new PowerValue(0.0, PowerUnit.Watt);
        public static readonly PowerValue PowerNaN = new PowerValue(double.NaN, PowerUnit.Watt);

        protected double Value { get; }

        protected PowerUnit Unit { get; }

        /// <summary>
        /// One tolerance step in the stored unit; 0.01 W equals 0.00001 kW, so the same power
        /// tolerance applies in either unit.
        /// </summary>
        private double Difference => Unit == PowerUnit.Watt ? 0.01 : 0.00001;

        protected PowerValue(double value, PowerUnit unit)
        {
            Value = value;
            Unit = unit;
        }

        /// <summary>
        /// Multiplies amperes by VoltageOnPhase, so 10 A gives 2300 W.
        /// </summary>
        public PowerValue(CurrentValue current) : this(current.AsAmpere * VoltageOnPhase, PowerUnit.Watt)
        {
        }

        public static PowerValue FromUnit(double value, PowerUnit unit)
        {
            return new PowerValue(value, unit);
        }

        public double AsKiloWatt => Unit == PowerUnit.KiloWatt ? Value : Value / 1000.0;

        public double AsWatt => Unit == PowerUnit.Watt ? Value : Value * 1000.0;

        private bool? _isZero;
        public bool IsZero
        {
            get
            {
                // Computed on first read and cached; NaN never counts as zero.
                _isZero ??= IsEquals(PowerZero, Difference);
                return _isZero.Value;
            }
        }

        public bool IsNaN => double.IsNaN(Value);

        /// <summary>
        /// A null left side makes every comparison false; a null right side makes &lt;= and &lt;
        /// false but &gt;= and &gt; true.
        /// </summary>
        public static bool operator <=(PowerValue cv1, PowerValue cv2)
        {
            if (cv1 == null) return false;
            return cv1.IsLessOrEqual(cv2);
        }

        public static bool operator >=(PowerValue cv1, PowerValue cv2)
        {
            if (cv1 == null) return false;
            return !cv1.IsLess(cv2);
        }

        public static bool operator <(PowerValue cv1, PowerValue cv2)
        {
            if (cv1 == null) return false;
            return cv1.IsLess(cv2);
        }

        public static bool operator >(PowerValue cv1, PowerValue cv2)
        {
            if (cv1 == null) return false;
            return !cv1.IsLessOrEqual(cv2);
        }

        public static PowerValue operator -(PowerValue cv1, PowerValue cv2)
        {
            if (cv1 == null || cv2 == null) return null;
            // Zero on the left returns the right side negated, zero on the right returns the left
            // instance itself.
            if (cv1.IsZero) return cv2.IsZero ? PowerZero : cv2 * -1.0;
            if (cv2.IsZero) return cv1;
            // A shared unit is kept, so 300 W - 100 W stays in watts; mixed units go to kilowatts,
            // so 2 kW - 500 W gives 1.5 kW.
            if (cv1.Unit == cv2.Unit) return new PowerValue(cv1.Value - cv2.Value, cv1.Unit);
            return new PowerValue(cv1.AsKiloWatt - cv2.AsKiloWatt, PowerUnit.KiloWatt);
        }

        public static PowerValue operator +(PowerValue cv1, PowerValue cv2)
        {
            if (cv1 == null || cv2 == null) return null;
            if (cv1.IsZero) return cv2.IsZero ? PowerZero : cv2;
            if (cv2.IsZero) return cv1;
            if (cv1.Unit == cv2.Unit) return new PowerValue(cv1.Value + cv2.Value, cv1.Unit);
            return new PowerValue(cv1.AsKiloWatt + cv2.AsKiloWatt, PowerUnit.KiloWatt);
        }
      
        public static PowerValue operator *(PowerValue cv1, double multiplicator)
        {
            return cv1 == null ? null : new PowerValue(cv1.Value * multiplicator, cv1.Unit);
        }
      
        public static PowerValue operator /(PowerValue cv1, double divisor)
        {
            return cv1 == null ? null : new PowerValue(cv1.Value / divisor, cv1.Unit);
        }
      
        public static double operator /(PowerValue cv1, PowerValue cv2)
        {
            // NaN for a null operand or a zero divisor, 0 for a zero dividend, otherwise a
            // unitless ratio, so 1 kW / 500 W gives 2.
            if (cv1 == null || cv2 == null || cv2.IsZero) return double.NaN;
            if (cv1.IsZero) return 0;
            if (cv1.Unit == cv2.Unit && cv2.Unit == PowerUnit.KiloWatt)
                return cv1.AsKiloWatt / cv2.AsKiloWatt;
            return cv1.AsWatt / cv2.AsWatt;
        }
      
        public static bool operator !=(PowerValue cv1, PowerValue cv2)
        {
            return !(cv1 == cv2);
        }

        public static bool operator ==(PowerValue cv1, PowerValue cv2)
        {
            // The object casts check for null by reference without calling this operator again.
            return (object)cv1 == null ? (object)cv2 == null : cv1.Equals(cv2);
        }

        public static PowerValue Min(PowerValue cv1, PowerValue cv2)
        {
            return cv1 <= cv2 ? cv1 : cv2;
        }

        public static PowerValue Max(PowerValue cv1, PowerValue cv2)
        {
            return cv1 >= cv2 ? cv1 : cv2;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || this == null) return false;
            if (!(obj is PowerValue cv2)) return false;
            // Two values that both count as zero are equal whatever their units.
            if (IsZero && cv2.IsZero) return true;
            return IsEquals(cv2, Difference);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-add wrap on overflow instead of throwing in a
            // checked build.
            unchecked
            {
                int hashCode = -177567199;
                hashCode = hashCode * -1521134295 + Value.GetHashCode();
                hashCode = hashCode * -1521134295 + Unit.GetHashCode();

                return hashCode;
            }
        }

        public string ToWattString()
        {
            return $"{AsWatt} W";
        }

        public string ToKiloWattString()
        {
            return $"{AsKiloWatt} kW";
        }

        public override string ToString()
        {
            return $"{Value:0.00} {(Unit == PowerUnit.Watt ? "W" : "kW")}";
        }

        public int CompareTo(object obj)
        {
            if (obj == null) return 1;
            // Exact watt comparison with no tolerance; null sorts before any value.
            if (obj is PowerValue cv) return AsWatt.CompareTo(cv.AsWatt);
            throw new ArgumentException("Object is not a PowerValue");
        }

        private bool IsEquals(PowerValue value, double accuracy)
        {
            if (value == null) return false;
            // double.Equals treats NaN as equal to NaN, so NaN matches only NaN.
            if (double.IsNaN(Value) || double.IsNaN(value.Value)) return Value.Equals(value.Value);
            double valueLeft = Value;
            var valueRight = value.Value;
            if (Unit != value.Unit)
                valueRight = Unit == PowerUnit.Watt ? value.AsWatt : value.AsKiloWatt;
            // Matches when the difference in this unit is under half a step: 0.004 W apart scales
            // to 400 and matches, 0.006 W to 600 and does not.
            return Math.Round(Math.Abs((valueLeft - valueRight)/accuracy) * 1000) < 500;
        }

        private bool IsLess(PowerValue value)
        {
            if (value == null) return false;
            // Values equal within tolerance are not less; otherwise double.CompareTo decides,
            // which puts NaN below every number.
            if ((this - value).IsZero) return false;
            double valueLeft = Value;
            var valueRight = value.Value;
            if (Unit != value.Unit)
                valueRight = Unit == PowerUnit.Watt ? value.AsWatt : value.AsKiloWatt;
            return valueLeft.CompareTo(valueRight) < 0;
        }

        private bool IsLessOrEqual(PowerValue value)
        {
            if (value == null) return false;
            if ((this - value).IsZero) return true;
            double valueLeft = Value;
            var valueRight = value.Value;
            if (Unit != value.Unit)
                valueRight = Unit == PowerUnit.Watt ? value.AsWatt : value.AsKiloWatt;
            return valueLeft.CompareTo(valueRight) < 1;
        }

        public bool IsPositive()
        {
            return IsPositive(PowerZero);
        }
      
        public bool IsPositive(PowerValue epsilon)
        {
            // Only the size of epsilon counts: positive means above |epsilon| beyond tolerance, so
            // with 50 W a 20 W value is neither positive nor negative.
            return epsilon.Value < 0.0 ? !IsLessOrEqual(epsilon * -1.0) : !IsLessOrEqual(epsilon);
        }

        public bool IsNegative()
        {
            return IsNegative(PowerZero);
        }
        
        public bool IsNegative(PowerValue epsilon)
        {
            return epsilon.Value > 0.0 ? IsLess(epsilon * -1.0) : IsLess(epsilon);
        }

        public PowerValue Invert(bool zeroValuePositiveAlways = true)
        {
            // With the flag, an exact zero, including -0.0, returns PowerZero instead of a negated
            // zero; NaN is returned unchanged.
            if (zeroValuePositiveAlways && Value == 0.0) return PowerZero;
            return IsNaN ? this : this * -1.0;
        }
    }
}
