/*
 * Converts a MeterData record into per-phase current and power outputs that are never null.
 * Missing or NaN entries are replaced by `defaultValue` (NaN unless given), and currents are made
 * non-negative. GetCurrentAndRealPowerValues first pulls the raw currents, then passes each
 * phase's power and current through EvaluateMeterData.
 */
using HardwareInverter.DataTypes;
using UnitValues;

namespace HardwareInverter;

/// <summary>
///  Class that decides if the value was read successfully and depending on this prepares it into meter data
/// </summary>
public static class PrepareMeterData
{
    /// <summary>
    ///     Gets the current and real power of the device.
    /// </summary>
    /// <returns>
    ///     AC current and Real Power of Phase 1, Phase 2 and Phase 3
    /// </returns>
    public static void GetCurrentAndRealPowerValues(
        MeterData meterData,
        out Ampere meterCurrentL1,
        out Ampere meterCurrentL2,
        out Ampere meterCurrentL3,
        out Watt meterPowerL1,
        out Watt meterPowerL2,
        out Watt meterPowerL3,
        float defaultValue = float.NaN)
    {
        // Missing phase currents are replaced by the default here, before the NaN and sign checks
        // in EvaluateMeterData.
        GetCurrentValues(meterData, out var current1, out var current2, out var current3, defaultValue);
        EvaluateMeterData(meterData.Power.AcRealPowerL1, current1, out meterCurrentL1, out meterPowerL1, defaultValue);
        EvaluateMeterData(meterData.Power.AcRealPowerL2, current2, out meterCurrentL2, out meterPowerL2, defaultValue);
        EvaluateMeterData(meterData.Power.AcRealPowerL3, current3, out meterCurrentL3, out meterPowerL3, defaultValue);
    }

    private static void GetCurrentValues(MeterData meterData, out Ampere meterCurrentL1, out Ampere meterCurrentL2, out Ampere meterCurrentL3, float defaultValue = float.NaN)
    {
        meterCurrentL1 = new Ampere(defaultValue);
        if (meterData.Current.AcCurrentL1 != null)
        {
            meterCurrentL1 = meterData.Current.AcCurrentL1;
        }

        meterCurrentL2 = new Ampere(defaultValue);
        if (meterData.Current.AcCurrentL2 != null)
        {
            meterCurrentL2 = meterData.Current.AcCurrentL2;
        }

        meterCurrentL3 = new Ampere(defaultValue);
        if (meterData.Current.AcCurrentL3 != null)
        {
            meterCurrentL3 = meterData.Current.AcCurrentL3;
        }
    }

    /// <summary>
    /// Power and current are handled independently, so a missing power does not affect that phase's
    /// current, and the reverse.
    /// </summary>
    private static void EvaluateMeterData(Watt? meterDataPower, Ampere? current, out Ampere meterCurrent, out Watt meterPower, float defaultValue = float.NaN)
    {
        EvaluatePowerMeterData(meterDataPower, out meterPower, defaultValue);
        EvaluateCurrentMeterData(ref current, out meterCurrent, defaultValue);
    }

    /// <summary>
    /// Makes a current non-negative: -4.2 A becomes 4.2 A and 3 A stays 3 A, while a null or NaN
    /// current gives the default.
    /// </summary>
    private static void EvaluateCurrentMeterData(ref Ampere? current, out Ampere meterCurrent, float defaultValue = float.NaN)
    {
        meterCurrent = new Ampere(defaultValue);
        if (current != null && !current.IsNaN)
        {
            if (current.IsNegative())
            {
                current = new Ampere(current.AsAmpere * -1);
            }

            meterCurrent = current;
        }
    }

    /// <summary>
    /// Power keeps its sign, so -800 W stays -800 W; only a null or NaN power is replaced by the
    /// default.
    /// </summary>
    private static void EvaluatePowerMeterData(Watt? meterDataPower, out Watt meterPower, float defaultValue = float.NaN)
    {
        meterPower = new Watt(defaultValue);
        if (meterDataPower != null && !meterDataPower.IsNaN)
        {
            meterPower = meterDataPower;
        }
    }

}
