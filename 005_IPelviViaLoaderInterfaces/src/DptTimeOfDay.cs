namespace IPelviViaLoaderInterfaces
{
    /// <summary>
    /// KNX DPT 10 time of day with weekday. On the wire it is the text "HH:MM:SS D", D being the
    /// number of the weekday (0 = no day).
    /// </summary>
    public class DptTimeOfDay : IIscKnxValue
    {
        public byte Hour { get; }
        public byte Minute { get; }
        public byte Second { get; }
        public DayOfWeek Day { get; }

        public DptTimeOfDay(byte hour, byte minute, byte second, DayOfWeek day)
        {
            Hour = hour;
            Minute = minute;
            Second = second;
            Day = day;
        }

        public object GetKnxValue()
        {
            return $"{Hour:00}:{Minute:00}:{Second:00} {(int)Day}";
        }

        public override bool Equals(object obj)
        {
            return obj is DptTimeOfDay other && Hour == other.Hour && Minute == other.Minute &&
                   Second == other.Second && Day == other.Day;
        }

        public override int GetHashCode()
        {
            return (Hour << 24) | (Minute << 16) | (Second << 8) | (int)Day;
        }

        public override string ToString()
        {
            return (string)GetKnxValue();
        }
    }
}
