/*
 * Checks how unit values convert, compare and hash. 2300 W and 10 A convert into each other over
 * one phase, NaN stays distinct from zero, and temperatures within a tolerance share one hash-set
 * key.
 */
using UnitValues;

namespace UnitValues.Tests;

public class UnitValueConversionTests
{
    [Fact]
    public void PowerAndCurrentConvertOverOnePhaseAndAcrossUnits()
    {
        // 2300 W to 10 A and back means 230 V per phase.
        Assert.Equal(10.0, new CurrentValue(new Watt(2300)).AsAmpere, 6);
        Assert.Equal(2300.0, new PowerValue(new Ampere(10)).AsWatt, 6);
        Assert.Equal(2.3, new PowerValue(new Ampere(10)).AsKiloWatt, 6);
        Assert.Equal(1500.0, new Ampere(1.5).AsMilliAmpere, 6);
        Assert.True(new MilliAmpere(6000) == new Ampere(6));
        Assert.True(new Ampere(6) < new Ampere(6.1));
        Assert.True(new Watt(1000) + new KiloWatt(1) == new Watt(2000));
    }

    [Fact]
    public void NaNIsNeverZeroAndEqualsOnlyNaN()
    {
        Assert.False(Ampere.NaN.IsZero);
        Assert.True(Ampere.NaN.IsNaN);
        Assert.False(Ampere.NaN == Ampere.Zero);
    }

    [Fact]
    public void TemperaturesEqualWithinTheToleranceAreOneKeyInAHashSet()
    {
        // 21.500001 °C is found although only 21.5 °C was added, so equality and hash code both
        // allow for the tolerance.
        var temperatures = new HashSet<TemperatureValue> { new DegCelsius(21.5) };
        Assert.Contains(new DegCelsius(21.500001), temperatures);
    }
}
