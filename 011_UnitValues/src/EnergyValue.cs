/*
 * Holds an energy amount with its unit, Wh or kWh, and converts between the two by a factor of
 * 1000. The arithmetic operators, comparison operators, equality and string output all read the
 * private Value and Unit. Before comparing, they convert the other operand into this operand's
 * unit. Equality allows a tolerance set in the constructor, while ordering compares exactly.
 */
using System;

namespace UnitValues
{
    public class EnergyValue
    {
        /// <summary>
        /// Both start values are in Wh; under Equals, EnergyNaN equals only another NaN value.
        /// </summary>
        public static readonly EnergyValue EnergyZero = new(0, EnergyUnit.WattHour);
        public static readonly EnergyValue EnergyNaN = new(double.NaN, EnergyUnit.WattHour);

        /// <summary>
        /// Protected, so instances come from derived types such as WattHour and KiloWattHour, from
        /// the static fields or from the operators.
        /// </summary>
        protected EnergyValue(double value, EnergyUnit unit)
        {
            this.Value = value;
            this.Unit = unit;
            // The tolerance is the same amount in both units, since 0.01 Wh equals 0.00001 kWh, so
            // the result of equality does not depend on which side's unit is used.
            this.Difference = unit == EnergyUnit.WattHour ? 0.01 : 0.00001;
        }

        public double AsKiloWattHour
        {
            get
            {
                // Any unit other than kWh is treated as Wh, so 2500 Wh gives 2.5 kWh.
                if (this.Unit != EnergyUnit.KiloWattHour)
                {
                    return this.Value / 1000;
                }
                else
                {
                    return this.Value;
                }
            }
        }

        public double AsWattHour
        {
            get
            {
                if (this.Unit == EnergyUnit.KiloWattHour)
                {
                    return this.Value * 1000;
                }
                else
                {
                    return this.Value;
                }
            }
        }

        private double Value { get; }
        private EnergyUnit Unit { get; }
        private double Difference { get; }

        public bool IsNaN => double.IsNaN(this.Value);

        /// <summary>
        /// A null left operand makes every comparison false; a null right operand is handled inside
        /// IsLess and IsLessOrEqual.
        /// </summary>
        public static bool operator <=(EnergyValue cv1, EnergyValue cv2)
        {
            if (cv1 == null)
                return false;
            return cv1.IsLessOrEqual(cv2);
        }

        /// <summary>
        /// &gt;= and &gt; are negations of &lt; and &lt;=, so with NaN they follow
        /// double.CompareTo, which ranks NaN below every number: NaN &gt;= 5 Wh is false.
        /// </summary>
        public static bool operator >=(EnergyValue cv1, EnergyValue cv2)
        {
            if (cv1 == null)
                return false;
            return !cv1.IsLess(cv2);
        }

        public static bool operator <(EnergyValue cv1, EnergyValue cv2)
        {
            if (cv1 == null)
                return false;
            return cv1.IsLess(cv2);
        }

        public static bool operator >(EnergyValue cv1, EnergyValue cv2)
        {
            if (cv1 == null)
                return false;
            return !cv1.IsLessOrEqual(cv2);
        }

        /// <summary>
        /// Operands in the same unit keep that unit; mixed units give a result in kWh, so 500 Wh -
        /// 1 kWh gives -0.5 kWh. A null operand gives null.
        /// </summary>
        public static EnergyValue operator -(EnergyValue cv1, EnergyValue cv2)
        {
            if (cv1 == null || cv2 == null)
            {
                return null;
            }

            if (cv1.Unit == cv2.Unit)
            {
                return new EnergyValue(cv1.Value - cv2.Value, cv1.Unit);
            }

            return new EnergyValue(cv1.AsKiloWattHour - cv2.AsKiloWattHour, EnergyUnit.KiloWattHour);
        }

        /// <summary>
        /// Works like subtraction: 500 Wh + 1 kWh gives 1.5 kWh.
        /// </summary>
        public static EnergyValue operator +(EnergyValue cv1, EnergyValue cv2)
        {
            if (cv1 == null || cv2 == null)
            {
                return null;
            }

            if (cv1.Unit == cv2.Unit)
            {
                return new EnergyValue(cv1.Value + cv2.Value, cv1.Unit);
            }

            return new EnergyValue(cv1.AsKiloWattHour + cv2.AsKiloWattHour, EnergyUnit.KiloWattHour);
        }

        /// <summary>
        /// Accepts any EnergyValue, including derived types, so a WattHour can equal a KiloWattHour
        /// holding the same amount.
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

            if (!(obj is EnergyValue))
            {
                return false;
            }

            return this.IsEquals((EnergyValue)obj);
        }

        public override int GetHashCode()
        {
            int hashCode = -177567199;
            hashCode = hashCode * -1521134295 + this.Value.GetHashCode();
            hashCode = hashCode * -1521134295 + this.Unit.GetHashCode();
            return hashCode;
        }

        /// <summary>
        /// Converts to Wh before formatting, unlike ToString, which prints the value in its stored
        /// unit.
        /// </summary>
        public string ToWattHourString()
        {
            return $"{this.AsWattHour} Wh";
        }

        public string ToKiloWattHourString()
        {
            return $"{this.AsKiloWattHour} kWh";
        }

        public override string ToString()
        {
            return $"{this.Value} {(this.Unit == EnergyUnit.WattHour ? "Wh" : "kWh")}";
        }

        /// <summary>
        /// If either side is NaN, double.Equals decides, and it counts NaN equal to NaN but never
        /// to a number. Otherwise the other value is converted into this unit and compared within
        /// Difference, so 1000.005 Wh equals 1 kWh in either direction.
        /// </summary>
        private bool IsEquals(EnergyValue value)
        {
            if (double.IsNaN(this.Value) || double.IsNaN(value.Value))
            {
                return this.Value.Equals(value.Value);
            }
            else
            {
                var valCompare = value.Value;
                if (this.Unit != value.Unit)
                {
                    valCompare = (this.Unit == EnergyUnit.WattHour) ? value.AsWattHour : value.AsKiloWattHour;
                }

                return Math.Abs(this.Value - valCompare) <= this.Difference;
            }
        }

        /// <summary>
        /// Ordering is exact and ignores the Difference tolerance, so 1000.005 Wh &gt; 1 kWh holds
        /// even though the two are Equal. A null argument returns false.
        /// </summary>
        private bool IsLess(EnergyValue value)
        {
            if (value == null)
                return false;
            var valCompare = value.Value;
            if (this.Unit != value.Unit)
            {
                valCompare = (this.Unit == EnergyUnit.WattHour) ? value.AsWattHour : value.AsKiloWattHour;
            }
            return this.Value.CompareTo(valCompare) < 0;
        }

        private bool IsLessOrEqual(EnergyValue value)
        {
            if (value == null)
                return false;
            var valCompare = value.Value;
            if (this.Unit != value.Unit)
            {
                valCompare = (this.Unit == EnergyUnit.WattHour) ? value.AsWattHour : value.AsKiloWattHour;
            }
            // double.CompareTo returns -1, 0 or 1, so a result below 1 means less than or equal.
            return this.Value.CompareTo(valCompare) < 1;
        }
    }
}
