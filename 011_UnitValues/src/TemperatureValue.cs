/*
 * Holds a temperature in degrees Celsius, the only TemperatureUnit. Its comparison, addition and
 * subtraction operators all work on the Celsius value. Equality allows a gap of up to Difference,
 * while the ordering operators compare exactly through double.CompareTo. Arithmetic returns new
 * base TemperatureValue instances, not DegCelsius instances.
 */
using System;

namespace UnitValues
{
    public class TemperatureValue
    {
        protected TemperatureValue(double value, TemperatureUnit unit)
        {
            this.Value = value;
            this.Unit = unit;
            // The tolerance is 0.00001 °C: 20.000004 and 20.0 are Equal, but 20.00002 and 20.0 are
            // not.
            this.Difference = 0.00001;
        }

        private double Value { get; }
        private TemperatureUnit Unit { get; }
        private double Difference { get; }

        /// <summary>
        /// With only one unit there is nothing to convert, so the stored value is returned
        /// unchanged.
        /// </summary>
        public double AsDegCelsius
        {
            get
            {
                return this.Value;
            }
        }

        /// <summary>
        /// A null on either side makes each of the four comparisons false, so IsLess and
        /// IsLessOrEqual never see null.
        /// </summary>
        public static bool operator <=(TemperatureValue cv1, TemperatureValue cv2)
        {
            if (cv1 == null || cv2 == null)
            {
                return false;
            }

            return cv1.IsLessOrEqual(cv2);
        }

        public static bool operator >=(TemperatureValue cv1, TemperatureValue cv2)
        {
            if (cv1 == null || cv2 == null)
            {
                return false;
            }

            return !cv1.IsLess(cv2);
        }

        public static bool operator <(TemperatureValue cv1, TemperatureValue cv2)
        {
            if (cv1 == null || cv2 == null)
            {
                return false;
            }

            return cv1.IsLess(cv2);
        }

        /// <summary>
        /// This is the negation of &lt;=. Because double.CompareTo ranks NaN below every number,
        /// NaN &gt; 5 is false and 5 &gt; NaN is true.
        /// </summary>
        public static bool operator >(TemperatureValue cv1, TemperatureValue cv2)
        {
            if (cv1 == null || cv2 == null)
            {
                return false;
            }

            return !cv1.IsLessOrEqual(cv2);
        }

        /// <summary>
        /// A null left operand gives null; a null right operand returns the left instance itself
        /// rather than a new value.
        /// </summary>
        public static TemperatureValue operator +(TemperatureValue tv1, TemperatureValue tv2)
        {
            if (tv1 == null) return null;
            if (tv2 == null) return tv1;
            return new TemperatureValue(tv1.AsDegCelsius + tv2.AsDegCelsius, TemperatureUnit.DegCelsius);
        }

        public static TemperatureValue operator -(TemperatureValue tv1, TemperatureValue tv2)
        {
            if (tv1 == null) return null;
            if (tv2 == null) return tv1;
            return new TemperatureValue(tv1.AsDegCelsius - tv2.AsDegCelsius, TemperatureUnit.DegCelsius);
        }

        /// <summary>
        /// Subtracts a plain number of degrees, so 25.0 °C - 5.0 gives 20 °C.
        /// </summary>
        public static TemperatureValue operator -(TemperatureValue tv1, double value)
        {
            if (tv1 == null) return null;
            return new TemperatureValue(tv1.AsDegCelsius - value, TemperatureUnit.DegCelsius);
        }

        /// <summary>
        /// Works like the double overload; the int is widened to double during the subtraction.
        /// </summary>
        public static TemperatureValue operator -(TemperatureValue tv1, int value)
        {
            if (tv1 == null) return null;
            return new TemperatureValue(tv1.AsDegCelsius - value, TemperatureUnit.DegCelsius);
        }

        /// <summary>
        /// Tolerant equality makes values within 0.00001 °C equal, so the hash code takes only
        /// whether the value is NaN, which equal values always share.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (this == null)
            {
                return false;
            }

            if (!(obj is TemperatureValue))
            {
                return false;
            }

            return this.IsEquals((TemperatureValue)obj);
        }

        public override int GetHashCode()
        {
            int hashCode = -177567199;
            hashCode = hashCode * -1521134295 + double.IsNaN(this.Value).GetHashCode();
            hashCode = hashCode * -1521134295 + this.Unit.GetHashCode();
            return hashCode;
        }

        public string ToDegCelsiusString()
        {
            return $"{this.AsDegCelsius} °C";
        }

        /// <summary>
        /// ToString delegates to ToDegCelsiusString, so both print the value followed by °C.
        /// </summary>
        public override string ToString()
        {
            return this.ToDegCelsiusString();
        }

        /// <summary>
        /// If either side is NaN, double.Equals decides, so NaN equals only NaN; otherwise the
        /// absolute difference is checked against Difference.
        /// </summary>
        private bool IsEquals(TemperatureValue value)
        {
            if (double.IsNaN(this.Value) || double.IsNaN(value.Value))
            {
                return this.Value.Equals(value.Value);
            }
            else
            {
                var valCompare = value.Value;

                return Math.Abs(this.Value - valCompare) <= this.Difference;
            }
        }

        /// <summary>
        /// There is no null check here because the public operators reject null before calling
        /// this.
        /// </summary>
        private bool IsLess(TemperatureValue value)
        {
            return this.Value.CompareTo(value.AsDegCelsius) < 0;
        }

        private bool IsLessOrEqual(TemperatureValue value)
        {
            return this.Value.CompareTo(value.AsDegCelsius) < 1;
        }
    }
}
