/*
 * Units a current value can carry: ampere or milliampere.
 */
namespace UnitValues
{
    public enum CurrentUnit
    {
        Ampere,
        MilliAmpere
    }
}
