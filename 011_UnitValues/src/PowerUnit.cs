/*
 * Units a power value can carry: watt or kilowatt.
 */
namespace UnitValues
{
    public enum PowerUnit
    {
        Watt,
        KiloWatt
    }
}
