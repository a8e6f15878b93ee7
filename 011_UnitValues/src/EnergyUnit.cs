/*
 * Units of EnergyValue, which are converted into each other by a factor of 1000.
 */
namespace UnitValues
{
    public enum EnergyUnit
    {
        WattHour,
        KiloWattHour
    }
}
