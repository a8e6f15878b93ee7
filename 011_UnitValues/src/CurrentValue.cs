/*
 * Models an electric current as an immutable amount tagged with ampere or milliampere, with
 * arithmetic, comparisons and conversion from PowerValue using the constant 230. Equality, IsZero
 * and the comparison operators all go through IsEquals, which accepts a difference below half of
 * Accuracy in the left operand's unit, while CompareTo compares exact milliampere values. Sums and
 * differences stay in milliamperes only when both sides use them and otherwise come out in
 * amperes. IsZero is computed once and cached, which relies on Value and Unit never changing after
 * construction.
 */
using System;

namespace UnitValues
{
    public class CurrentValue: IComparable
    {
        private const int VoltageOnPhase = 230;
        public static readonly CurrentValue CurrentZero = new CurrentValue(0.0, CurrentUnit.Ampere);
        public static readonly CurrentValue CurrentNaN = new CurrentValue(double.NaN, CurrentUnit.Ampere);

        protected double Value { get; }

        protected CurrentUnit Unit { get; }

        /// <summary>
        /// One tolerance step in the stored unit; 0.01 mA and 0.00001 A are the same current, so
        /// the tolerance does not depend on the unit.
        /// </summary>
        private double Accuracy => Unit == CurrentUnit.MilliAmpere ? 0.01 : 0.00001;

        protected CurrentValue(double value, CurrentUnit unit)
        {
            Value = value;
            Unit = unit;
        }

        /// <summary>
        /// Divides watts by VoltageOnPhase, so 2300 W gives 10 A; PowerValue multiplies by the same
        /// constant, so converting there and back returns the starting amount.
        /// </summary>
        public CurrentValue(PowerValue power) : this(power.AsWatt / VoltageOnPhase, CurrentUnit.Ampere)
        {
        }

        public static CurrentValue FromUnit(double value, CurrentUnit unit)
        {
            return new CurrentValue(value, unit);
        }

        public double AsMilliAmpere => Unit == CurrentUnit.MilliAmpere ? Value : Value * 1000.0;

        public double AsAmpere => Unit == CurrentUnit.Ampere ? Value : Value / 1000.0;

        /// <summary>
        /// Midpoints round away from zero, so 2.5 mA gives 3 and -2.5 mA gives -3.
        /// </summary>
        public double AsRoundedMilliAmpere => Math.Round(Unit == CurrentUnit.MilliAmpere ? Value : Value * 1000.0, MidpointRounding.AwayFromZero);

        public double AsRoundedAmpere => Math.Round(Unit == CurrentUnit.Ampere ? Value : Value / 1000.0, MidpointRounding.AwayFromZero);

        private bool? _isZero;
        public bool IsZero {
            get
            {
                // Tolerant comparison with CurrentZero, so values within half a step of zero count
                // as zero, while NaN never does.
                _isZero ??= IsEquals(CurrentZero, Accuracy);
                return _isZero.Value;
            }
        }

        public bool IsNaN => double.IsNaN(Value);

        /// <summary>
        /// A null left side makes every comparison false; a null right side makes &lt;= and &lt;
        /// false but &gt;= and &gt; true, since those negate IsLess and IsLessOrEqual.
        /// </summary>
        public static bool operator <=(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null) return false;
            return cv1.IsLessOrEqual(cv2);
        }

        public static bool operator >=(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null) return false;
            return !cv1.IsLess(cv2);
        }

        public static bool operator <(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null) return false;
            return cv1.IsLess(cv2);
        }

        public static bool operator >(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null) return false;
            return !cv1.IsLessOrEqual(cv2);
        }

        public static CurrentValue operator +(CurrentValue cv1, CurrentValue cv2)
        {
            // A zero operand returns the other instance itself, and mixed units are added in
            // amperes, so 500 mA + 1 A gives 1.5 A.
            if (cv1 == null || cv2 == null) return null;
            if (cv1.IsZero) return cv2.IsZero ? CurrentZero : cv2;
            if (cv2.IsZero) return cv1;
            if (cv1.Unit == cv2.Unit && cv2.Unit == CurrentUnit.MilliAmpere)
                return new CurrentValue(cv1.AsMilliAmpere + cv2.AsMilliAmpere, CurrentUnit.MilliAmpere);
            return new CurrentValue(cv1.AsAmpere + cv2.AsAmpere, CurrentUnit.Ampere);
        }

        public static CurrentValue operator -(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null || cv2 == null) return null;
            if (cv1.IsZero) return cv2.IsZero ? CurrentZero : cv2 * -1.0;
            if (cv2.IsZero) return cv1;
            if (cv1.Unit == cv2.Unit && cv2.Unit == CurrentUnit.MilliAmpere)
                return new CurrentValue(cv1.AsMilliAmpere - cv2.AsMilliAmpere, CurrentUnit.MilliAmpere);
            return new CurrentValue(cv1.AsAmpere - cv2.AsAmpere, CurrentUnit.Ampere);
        }
      
        public static CurrentValue operator *(CurrentValue cv1, double multiplicator)
        {
            if (cv1 == null) return null;
            return new CurrentValue(cv1.Value * multiplicator, cv1.Unit);
        }
      
        public static CurrentValue operator /(CurrentValue cv1, double divisor)
        {
            if (cv1 == null) return null;
            return new CurrentValue(cv1.Value / divisor, cv1.Unit);
        }
      
        public static double operator /(CurrentValue cv1, CurrentValue cv2)
        {
            // NaN for a null operand or a zero divisor, 0 for a zero dividend, otherwise a
            // unitless ratio, so 500 mA / 2 A gives 0.25.
            if (cv1 == null || cv2 == null || cv2.IsZero) return double.NaN;
            if (cv1.IsZero) return 0;
            if (cv1.Unit == cv2.Unit  && cv2.Unit == CurrentUnit.MilliAmpere)
                return cv1.AsMilliAmpere / cv2.AsMilliAmpere;
            return cv1.AsAmpere / cv2.AsAmpere;
        }
      
        public static bool operator !=(CurrentValue cv1, CurrentValue cv2)
        {
            return !(cv1 == cv2);
        }

        public static bool operator ==(CurrentValue cv1, CurrentValue cv2)
        {
            // The object casts check for null by reference without calling this operator again.
            return (object)cv1 == null ? (object)cv2 == null : cv1.Equals(cv2);
        }

        public static CurrentValue Min(CurrentValue cv1, CurrentValue cv2)
        {
            return cv1 <= cv2 ? cv1 : cv2;
        }

        public static CurrentValue Max(CurrentValue cv1, CurrentValue cv2)
        {
            return cv1 >= cv2 ? cv1 : cv2;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || this == null) return false;
            if (!(obj is CurrentValue cv2)) return false;
            // Two values that both count as zero are equal whatever their units.
            if (IsZero && cv2.IsZero) return true;
            return IsEquals(cv2, Accuracy);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Value, Unit);
        }

        public int CompareTo(object obj) 
        {
            if (obj == null) return 1;
            // Exact milliampere comparison with no tolerance; null sorts before any value.
            if (obj is CurrentValue cv) return AsMilliAmpere.CompareTo(cv.AsMilliAmpere);
            throw new ArgumentException("Object is not a CurrentValue");
        }

        public string ToAmpereString()
        {
            return $"{AsAmpere} A";
        }

        public string ToMilliAmpereString()
        {
            return $"{AsMilliAmpere} mA";
        }

        public override string ToString()
        {
            return $"{Value:0.00} {(Unit == CurrentUnit.MilliAmpere ? "mA" : "A")}";
        }

        private bool IsEquals(CurrentValue value, double accuracy)
        {
            if (value == null) return false;
            // double.Equals treats NaN as equal to NaN, so NaN matches only NaN.
            if (double.IsNaN(Value) || double.IsNaN(value.Value)) return Value.Equals(value.Value);
            double valueLeft = Value;
            var valueRight = value.Value;
            if (Unit != value.Unit)
                valueRight = Unit == CurrentUnit.Ampere ? value.AsAmpere : value.AsMilliAmpere;
            // Matches when the values differ by less than half a step: in amperes, 0.000004 apart
            // scales to 400 and matches, 0.00002 apart to 2000 and does not.
            return Math.Round(Math.Abs((valueLeft - valueRight)/accuracy)*1000) < 500;
        }

        private bool IsLess(CurrentValue value)
        {
            if (value == null) return false;
            // Values equal within tolerance are not less; otherwise double.CompareTo decides,
            // which puts NaN below every number.
            if ((this - value).IsZero) return false;
            double valueLeft = Value;
            var valueRight = value.Value;
            if (Unit != value.Unit)
                valueRight = Unit == CurrentUnit.Ampere ? value.AsAmpere : value.AsMilliAmpere;
            return valueLeft.CompareTo(valueRight) < 0;
        }

        private bool IsLessOrEqual(CurrentValue value)
        {
            if (value == null) return false;
            if ((this - value).IsZero) return true;
            double valueLeft = Value;
            var valueRight = value.Value;
            if (Unit != value.Unit)
                valueRight = Unit == CurrentUnit.Ampere ? value.AsAmpere : value.AsMilliAmpere;
            return valueLeft.CompareTo(valueRight) < 1;
        }

        public CurrentValue Round100mADown()
        {
            // Rounds toward negative infinity in 100 mA steps: 1.27 A gives 1.2 A, 1270 mA gives
            // 1200 mA, -1.27 A gives -1.3 A.
            if (Unit == CurrentUnit.Ampere) return new CurrentValue(Math.Floor(Value * 10.0) / 10.0, CurrentUnit.Ampere);
            return new CurrentValue(Math.Floor(Value / 100.0) * 100, CurrentUnit.MilliAmpere);
        }

        public bool IsPositive()
        {
            return IsPositive(CurrentZero);
        }
      
        public bool IsPositive(CurrentValue epsilon)
        {
            // Only the size of epsilon counts: positive means above |epsilon| beyond tolerance, so
            // with 0.1 A a value of 0.05 A is neither positive nor negative.
            return epsilon.Value < 0.0 ? !IsLessOrEqual(epsilon * -1.0) : !IsLessOrEqual(epsilon);
        }

        public bool IsNegative()
        {
            return IsNegative(CurrentZero);
        }
      
        public bool IsNegative(CurrentValue epsilon)
        {
            return epsilon.Value > 0.0 ? IsLess(epsilon * -1.0) : IsLess(epsilon);
        }

        public CurrentValue Abs()
        {
            return new CurrentValue(Math.Abs(Value), Unit);
        }

        public CurrentValue Invert(bool zeroValuePositiveAlways = true)
        {
            // With the flag, an exact zero, and also -0.0 because it equals 0.0, returns
            // CurrentZero instead of a negated zero; NaN returns itself.
            if (zeroValuePositiveAlways && Value == 0.0) return CurrentZero;
            return IsNaN ? this : this * -1.0;
        }
    }
}
