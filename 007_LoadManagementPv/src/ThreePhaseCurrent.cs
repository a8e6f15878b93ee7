using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using HardwareComponentsShared.DataTypes;
using UnitValues;

namespace LoadManagementPv;

/// <summary>
/// Represents the current values for three phases in an electrical system.
/// </summary>
public readonly struct ThreePhaseCurrent : IEquatable<ThreePhaseCurrent>
{
    /// <summary>
    /// Gets the zero values for a three-phase current.
    /// </summary>
    public static readonly ThreePhaseCurrent ThreePhaseCurrentZero = new(CurrentValue.CurrentZero, CurrentValue.CurrentZero, CurrentValue.CurrentZero);

    /// <summary>
    /// Initializes a new instance of the <see cref="ThreePhaseCurrent" /> struct.
    /// </summary>
    public ThreePhaseCurrent()
        : this(CurrentValue.CurrentNaN, CurrentValue.CurrentNaN, CurrentValue.CurrentNaN)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ThreePhaseCurrent" /> struct with the specified current values for each phase.
    /// </summary>
    /// <param name="L1">The current value for phase L1.</param>
    /// <param name="L2">The current value for phase L2.</param>
    /// <param name="L3">The current value for phase L3.</param>
    /// <exception cref="ArgumentNullException">L1, L2, and L3 must not be null</exception>
    public ThreePhaseCurrent([DisallowNull] CurrentValue L1, [DisallowNull] CurrentValue L2, [DisallowNull] CurrentValue L3)
    {
        // Only constructor calls reach these checks. default(ThreePhaseCurrent), such as a fresh
        // array element or an unset field, bypasses them and leaves the phases null. The
        // parameterless constructor gives NaN on every phase, not zero; use ThreePhaseCurrentZero
        // for zeros.
        this.L1 = L1 ?? throw new ArgumentNullException(nameof(L1), "L1 must not be null");
        this.L2 = L2 ?? throw new ArgumentNullException(nameof(L2), "L2 must not be null");
        this.L3 = L3 ?? throw new ArgumentNullException(nameof(L3), "L3 must not be null");
    }

    /// <summary>
    /// Gets the current value for phase L1.
    /// </summary>
    public CurrentValue L1
    {
        // The attribute only informs nullable analysis. The non-null guarantee comes from the
        // constructor checks.
        [return: NotNull]
        get;
    }

    /// <summary>
    /// Gets the current value for phase L2.
    /// </summary>
    public CurrentValue L2
    {
        [return: NotNull]
        get;
    }

    /// <summary>
    /// Gets the current value for phase L3.
    /// </summary>
    public CurrentValue L3
    {
        [return: NotNull]
        get;
    }

    /// <summary>
    /// Gets the total balance of the three phases (sum of L1, L2, and L3).
    /// </summary>
    public CurrentValue Balance => this.L1 + this.L2 + this.L3;

    /// <summary>
    /// Determines whether any of the phases have a value of NaN.
    /// </summary>
    /// <returns>
    /// true if any of the phases have a value of NaN; otherwise, false.
    /// </returns>
    public bool IsAnyPhaseNaN() => this.L1.IsNaN || this.L2.IsNaN || this.L3.IsNaN;

    /// <summary>
    /// Determines whether any of the three-phase current values are positive.
    /// </summary>
    /// <returns>
    /// <c>true</c> if any of the three-phase current values are positive; otherwise, <c>false</c>.
    /// </returns>
    public bool IsAnyPhasePositive() => this.L1.IsPositive() || this.L2.IsPositive() || this.L3.IsPositive();

    /// <summary>
    /// Determines whether any phase of the three-phase current is positive.
    /// </summary>
    /// <param name="threshold">The threshold value to compare the phase currents against.</param>
    /// <returns>
    /// true if any phase of the three-phase current is positive; otherwise, false.
    /// </returns>
    public bool IsAnyPhasePositive(CurrentValue threshold) => this.L1.IsPositive(threshold) || this.L2.IsPositive(threshold) || this.L3.IsPositive(threshold);

    /// <summary>
    /// Determines whether any of the three-phase current values are negative.
    /// </summary>
    /// <returns>
    /// <c>true</c> if any of the three-phase current values are negative; otherwise, <c>false</c>.
    /// </returns>
    public bool IsAnyPhaseNegative() => this.L1.IsNegative() || this.L2.IsNegative() || this.L3.IsNegative();

    /// <summary>
    /// Determines whether any phase of the three-phase current is negative.
    /// </summary>
    /// <param name="threshold">The threshold value to compare the phase currents against.</param>
    /// <returns>
    /// true if any phase of the three-phase current is negative; otherwise, false.
    /// </returns>
    public bool IsAnyPhaseNegative(CurrentValue threshold) => this.L1.IsNegative(threshold) || this.L2.IsNegative(threshold) || this.L3.IsNegative(threshold);

    /// <summary>
    /// Determines whether the balance of the three-phase current is positive.
    /// </summary>
    /// <returns>
    /// <c>true</c> if the balance of the three-phase current is positive; otherwise, <c>false</c>.
    /// </returns>
    public bool IsBalancePositive() => this.Balance.IsPositive();

    /// <summary>
    /// Determines whether the balance of the three-phase current is positive.
    /// </summary>
    /// <param name="threshold">The threshold value to compare the balance against.</param>
    /// <returns>
    /// <c>true</c> if the balance is greater than the specified threshold; otherwise, <c>false</c>.
    /// </returns>
    public bool IsBalancePositive(CurrentValue threshold) => this.Balance.IsPositive(threshold);

    /// <summary>
    /// Determines whether the balance of the three-phase current is negative.
    /// </summary>
    /// <returns>
    /// <c>true</c> if the balance of the three-phase current is negative; otherwise, <c>false</c>.
    /// </returns>
    public bool IsBalanceNegative() => this.Balance.IsNegative();

    /// <summary>
    /// Determines whether the balance of the three-phase current is negative.
    /// </summary>
    /// <param name="threshold">The threshold value to compare the balance against.</param>
    /// <returns>
    /// <c>true</c> if the balance is negative; otherwise, <c>false</c>.
    /// </returns>
    public bool IsBalanceNegative(CurrentValue threshold) => this.Balance.IsNegative(threshold);

    /// <summary>
    /// Calculates the current imbalance between the three phases.
    /// </summary>
    /// <returns>
    /// The current imbalance between the three phases.
    /// </returns>
    public CurrentValue GetImbalance()
    {
        // One unknown phase makes the spread unknown, so NaN is returned instead of a spread taken
        // from the two known phases.
        if (this.IsAnyPhaseNaN())
        {
            return CurrentValue.CurrentNaN;
        }

        // This is the spread between the highest and lowest phase. With L1 = 10 A, L2 = 4 A and L3
        // = 7 A it is 10 A − 4 A = 6 A. The maximum is never below the minimum, so the result is
        // zero or more, and zero when all phases match.
        var highest = CurrentValue.Max(CurrentValue.Max(this.L1, this.L2), this.L3);
        var lowest = CurrentValue.Min(CurrentValue.Min(this.L1, this.L2), this.L3);
        return highest - lowest;
    }

    /// <summary>
    /// Returns a list of phases that have the highest current value, ignoring NaN phases.
    /// </summary>
    /// <returns>A list of phases with the highest current value.</returns>
    public List<Phase> GetHighestPhases()
    {
        // NaN phases are dropped before comparing, so a NaN can never be reported as the highest
        // phase. The dictionary only pairs each value with its phase and is flattened to a list
        // right away.
        var octets = new Dictionary<Phase, CurrentValue>()
        {
            { Phase.L1, this.L1 }, { Phase.L2, this.L2 }, { Phase.L3, this.L3 },
        }.Where(kv => !kv.Value.IsNaN).ToList();

        // If all three phases are NaN the list is empty. Enumerable.Max over an empty sequence of
        // a reference type returns null instead of throwing, and the method then returns an empty
        // list.
        var max = octets.Max(kv => kv.Value);

        // Every phase whose value is == to the maximum is returned, so the list holds one to three
        // phases, or none when all are NaN. Callers must not assume a single entry.
        return octets.Where(kv => kv.Value == max).Select(kv => kv.Key).ToList();
    }

    /// <summary>
    /// Gets the phase(s) with the lowest current value, ignoring NaN phases.
    /// </summary>
    /// <returns>A list of phase(s) with the lowest current value.</returns>
    public List<Phase> GetLowestPhases()
    {
        // The same NaN filtering as the highest lookup applies. Negative values take part, so the
        // lowest phase is the most negative one.
        var octets = new Dictionary<Phase, CurrentValue>()
        {
            { Phase.L1, this.L1 }, { Phase.L2, this.L2 }, { Phase.L3, this.L3 },
        }.Where(kv => !kv.Value.IsNaN).ToList();

        // An all-NaN reading gives a null minimum and an empty list, not an exception.
        var min = octets.Min(kv => kv.Value);

        // Ties are returned together, so callers must handle more than one lowest phase.
        return octets.Where(kv => kv.Value == min).Select(kv => kv.Key).ToList();
    }

    /// <summary>
    /// Subtracts the current values of the second ThreePhaseCurrent instance from the first instance.
    /// </summary>
    /// <param name="a">The first ThreePhaseCurrent instance.</param>
    /// <param name="b">The second ThreePhaseCurrent instance.</param>
    /// <returns>A new ThreePhaseCurrent instance representing the result of the subtraction.</returns>
    public static ThreePhaseCurrent operator -(ThreePhaseCurrent a, ThreePhaseCurrent b) => new(a.L1 - b.L1, a.L2 - b.L2, a.L3 - b.L3);

    /// <summary>
    /// Adds two instances of the ThreePhaseCurrent struct together.
    /// </summary>
    /// <param name="a">The first ThreePhaseCurrent instance.</param>
    /// <param name="b">The second ThreePhaseCurrent instance.</param>
    /// <returns>A new ThreePhaseCurrent instance with the summed values of the two input instances.</returns>
    public static ThreePhaseCurrent operator +(ThreePhaseCurrent a, ThreePhaseCurrent b) => new(a.L1 + b.L1, a.L2 + b.L2, a.L3 + b.L3);

    /// <summary>
    /// Returns a string that represents the current ThreePhaseCurrent object.
    /// </summary>
    /// <returns>
    /// A string that represents the current ThreePhaseCurrent object in the format "L1 / L2 / L3".
    /// </returns>
    public override string ToString() => $"{this.L1} / {this.L2} / {this.L3}";

    /// <summary>
    /// Determines whether the specified ThreePhaseCurrent instance is equal to the current instance.
    /// </summary>
    /// <param name="other">The ThreePhaseCurrent instance to compare with the current instance.</param>
    /// <returns>
    /// <c>true</c> if the specified ThreePhaseCurrent instance is equal to the current instance; otherwise, <c>false</c>.
    /// </returns>
    public bool Equals(ThreePhaseCurrent other) => this.L1.Equals(other.L1) && this.L2.Equals(other.L2) && this.L3.Equals(other.L3);

    /// <summary>
    /// Determines whether the specified object is equal to the current object.
    /// </summary>
    /// <param name="obj">The object to compare with the current object.</param>
    /// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
    public override bool Equals(object? obj)
    {
        // A null argument can never equal a struct value.
        if (ReferenceEquals(null, obj))
        {
            return false;
        }

        // Structs are sealed, so only a boxed ThreePhaseCurrent passes. A ThreePhasePower with the
        // same numbers is never equal.
        if (obj.GetType() != this.GetType())
        {
            return false;
        }

        // The type check above guarantees that this unboxing succeeds.
        return this.Equals((ThreePhaseCurrent)obj);
    }

    /// <summary>
    /// Serves as the default hash function.
    /// </summary>
    /// <returns>A hash code for the current object.</returns>
    public override int GetHashCode() => HashCode.Combine(this.L1, this.L2, this.L3);

    /// <summary>
    /// Determines whether two instances of a three-phase current are equal.
    /// </summary>
    /// <param name="left">The left operand.</param>
    /// <param name="right">The right operand.</param>
    /// <returns>True if the two instances are equal; otherwise, false.</returns>
    public static bool operator ==(ThreePhaseCurrent left, ThreePhaseCurrent right) => left.Equals(right);

    /// <summary>
    /// Determines whether two ThreePhaseCurrent objects are not equal.
    /// </summary>
    /// <param name="left">The left ThreePhaseCurrent object to compare.</param>
    /// <param name="right">The right ThreePhaseCurrent object to compare.</param>
    /// <returns>True if the ThreePhaseCurrent objects are not equal; otherwise, false.</returns>
    public static bool operator !=(ThreePhaseCurrent left, ThreePhaseCurrent right) => !(left == right);
}
