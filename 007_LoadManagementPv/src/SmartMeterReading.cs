using UnitValues;

namespace LoadManagementPv;

/// <summary>
///     Readings from the smart meter
/// </summary>
public class SmartMeterReadingGeneric<T>
{
    public T? L1 { get; set; }
    public T? L2 { get; set; }
    public T? L3 { get; set; }

    public override string ToString()
    {
        var status = "";
        // With all phases null the text is "SmartMeterStatus"; otherwise the trailing ", " is cut
        // off.
        if (L1 == null && L2 == null && L3 == null) status = "SmartMeterStatus";
        else
        {
            if (L1 != null) status = $"L1: {L1}, ";

            if (L2 != null) status += $"L2: {L2}, ";

            if (L3 != null) status += $"L3: {L3}, ";

            status = status.Substring(0, status.Length - 2);
        }

        return status;
    }
}

/// <summary>
///     Calculated currents from the smart meter, used in the Loadmanagement core.
/// </summary>
public class SmartMeterCurrentReading : SmartMeterReadingGeneric<CurrentValue>
{
    /// <summary>
    ///     Invert the current of a phase if its power is negative.
    /// </summary>
    /// <param name="current">Current value</param>
    /// <param name="power">Power value whose sign decides the inversion</param>
    /// <returns>inverted value</returns>
    private static CurrentValue Invert(CurrentValue current, PowerValue power)
    {
        // A negative phase power marks feed-in, so the current gets the same sign: 6 A with -1380
        // W becomes -6 A.
        return power.IsNegative() ? current.Invert() : current;
    }

    /// <summary>
    ///     Calculate three-phase current from power reading
    /// </summary>
    /// <returns>three-phase currents</returns>
    public ThreePhaseCurrent AsThreePhaseCurrent(SmartMeterActivePowerReading powerReading)
    {
        // A null current, null power or NaN power makes that phase NaN, which TriggerCalculation
        // treats as an incomplete reading.
        var l1 = L1 == null || powerReading.L1 == null || powerReading.L1.IsNaN
            ? CurrentValue.CurrentNaN
            : Invert(L1, powerReading.L1);
        var l2 = L2 == null || powerReading.L2 == null || powerReading.L2.IsNaN
            ? CurrentValue.CurrentNaN
            : Invert(L2, powerReading.L2);
        var l3 = L3 == null || powerReading.L3 == null || powerReading.L3.IsNaN
            ? CurrentValue.CurrentNaN
            : Invert(L3, powerReading.L3);
            
        return new ThreePhaseCurrent(l1, l2, l3);
    }

    /// <summary>
    ///     Clone currents for each path.
    /// </summary>
    /// <returns>Copy of current value</returns>
    public SmartMeterCurrentReading Clone()
    {
        return new SmartMeterCurrentReading { L1 = L1, L2 = L2, L3 = L3 };
    }
}

/// <summary>
///     Read active power values from Smartmeter
/// </summary>
public class SmartMeterActivePowerReading : SmartMeterReadingGeneric<PowerValue>
{
    public ThreePhasePower AsThreePhasePower()
    {
        // Missing phases become NaN, so an incomplete power reading also stops the calculation.
        return new ThreePhasePower(L1 ?? PowerValue.PowerNaN, L2 ?? PowerValue.PowerNaN,
            L3 ?? PowerValue.PowerNaN);
    }

    public SmartMeterActivePowerReading Clone()
    {
        return new SmartMeterActivePowerReading { L1 = L1, L2 = L2, L3 = L3 };
    }
}
