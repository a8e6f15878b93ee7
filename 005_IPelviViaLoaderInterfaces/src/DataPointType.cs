/*
 * Holds a Main and Sub pair of 16-bit numbers with value equality: two instances are equal when
 * both numbers match, and ToString renders them as "Main.Sub".
 */
using System;

namespace IPelviViaLoaderInterfaces
{
    public class DataPointType : IEquatable<DataPointType>
    {
        public ushort Main { get; set; }
        public ushort Sub { get; set; }

        public DataPointType(ushort main, ushort sub)
        {
            Main = main;
            Sub = sub;
        }

        public bool Equals(DataPointType other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            return Main == other.Main && Sub == other.Sub;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            var tmp = obj as DataPointType;
            return tmp != null && Equals(tmp);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying Main by 397 keeps swapped pairs apart: 1.2 gives 397^2 = 399, while
                // 2.1 gives 794^1 = 795; unchecked lets the product wrap instead of throwing.
                return (Main.GetHashCode() * 397) ^ Sub.GetHashCode();
            }
        }

        public override string ToString()
        {
            return string.Format("{0}.{1}", Main, Sub);
        }
    }
}
