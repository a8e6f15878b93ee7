/*
 * Two value structs that hold one three-phase meter reading each, with one field per phase L1 to
 * L3: AC currents in Ampere and AC real power in Watt.
 */
using UnitValues;

namespace HardwareInverter.DataTypes
{
    /// <summary>
    /// Fields are public and mutable, and the constructor only assigns them in phase order.
    /// </summary>
    public struct MeterDataCurrent
    {
        public Ampere AcCurrentL1;
        public Ampere AcCurrentL2;
        public Ampere AcCurrentL3;

        public MeterDataCurrent(Ampere acCurrentL1, Ampere acCurrentL2, Ampere acCurrentL3)
        {
            AcCurrentL1 = acCurrentL1;
            AcCurrentL2 = acCurrentL2;
            AcCurrentL3 = acCurrentL3;
        }
    }

    public struct MeterDataPower
    {
        public Watt AcRealPowerL1;
        public Watt AcRealPowerL2;
        public Watt AcRealPowerL3;

        public MeterDataPower(Watt acRealPowerL1, Watt acRealPowerL2, Watt acRealPowerL3)
        {
            AcRealPowerL1 = acRealPowerL1;
            AcRealPowerL2 = acRealPowerL2;
            AcRealPowerL3 = acRealPowerL3;
        }
    }
}
