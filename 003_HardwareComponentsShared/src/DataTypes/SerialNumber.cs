/*
 * Holds a serial number string and derives KnxValue from it: a dash when the string is null or
 * empty, otherwise at most its first 14 characters.
 */
namespace HardwareComponentsShared.DataTypes
{
    public readonly struct SerialNumber
    {
        public readonly string Value;

        public string KnxValue
        {
            get
            {
                if (string.IsNullOrEmpty(Value))
                {
                    return "-";
                }

                // A 20-character value yields its first 14 characters; values of 14 or fewer pass
                // through unchanged.
                return Value.Length <= 14 ? Value : Value.Substring(0, 14);
            }
        }

        /// <summary>
        /// A serial number from the charging station
        /// </summary>
        public SerialNumber(string value)
        {
            Value = value;
        }
    }
}
