/*
 * Numbers the weekdays from Monday as 1 to Sunday as 7, with 0 for no day.
 */
namespace IPelviViaLoaderInterfaces
{
    public enum DayOfWeek
    {
        NoDay = 0,
        Monday = 1,
        Tuesday = 2,
        Wednesday = 3,
        Thursday = 4,
        Friday = 5,
        Saturday = 6,
        Sunday = 7
    }
}
