using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using HardwareComponentsShared.DataTypes;
using UnitValues;

namespace LoadManagementPv;

/// <summary>
/// Represents the power values for three phases in an electrical system.
/// </summary>
public readonly struct ThreePhasePower : IEquatable<ThreePhasePower>
{
    /// <summary>
    /// Gets the three-phase power zero value.
    /// </summary>
    public static readonly ThreePhasePower ThreePhasePowerZero = new(PowerValue.PowerZero, PowerValue.PowerZero, PowerValue.PowerZero);

    /// <summary>
    /// Initializes a new instance of the <see cref="ThreePhasePower" /> struct.
    /// </summary>
    public ThreePhasePower()
        : this(PowerValue.PowerNaN, PowerValue.PowerNaN, PowerValue.PowerNaN)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ThreePhasePower" /> struct with the specified power values for each phase.
    /// </summary>
    /// <param name="L1">The power value for phase L1.</param>
    /// <param name="L2">The power value for phase L2.</param>
    /// <param name="L3">The power value for phase L3.</param>
    /// <exception cref="ArgumentNullException">L1, L2, and L3 cannot be null.</exception>
    public ThreePhasePower([DisallowNull] PowerValue L1, [DisallowNull] PowerValue L2, [DisallowNull] PowerValue L3)
    {
        // These checks run only through a constructor. default(ThreePhasePower) skips them and
        // leaves the phases null. new ThreePhasePower() gives NaN on all phases while
        // ThreePhasePowerZero gives zeros, so choose deliberately when starting a sum.
        this.L1 = L1 ?? throw new ArgumentNullException(nameof(L1), "L1 must not be null");
        this.L2 = L2 ?? throw new ArgumentNullException(nameof(L2), "L2 must not be null");
        this.L3 = L3 ?? throw new ArgumentNullException(nameof(L3), "L3 must not be null");
    }

    /// <summary>
    /// Gets the power value for phase L1.
    /// </summary>
    public PowerValue L1
    {
        // This is a nullable-analysis hint only. It holds because the constructor rejects null.
        [return: NotNull]
        get;
    }

    /// <summary>
    /// Gets the power value for phase L2.
    /// </summary>
    public PowerValue L2
    {
        [return: NotNull]
        get;
    }

    /// <summary>
    /// Gets the power value for phase L3.
    /// </summary>
    public PowerValue L3
    {
        [return: NotNull]
        get;
    }

    /// <summary>
    /// Gets the total balance of the three phases (sum of L1, L2, and L3).
    /// </summary>
    public PowerValue Balance => this.L1 + this.L2 + this.L3;

    /// <summary>
    /// Determines whether any of the phases have a value of NaN.
    /// </summary>
    /// <returns>
    /// true if any of the phases have a value of NaN; otherwise, false.
    /// </returns>
    public bool IsAnyPhaseNaN() => this.L1.IsNaN || this.L2.IsNaN || this.L3.IsNaN;

    /// <summary>
    /// Determines whether any of the three-phase power values are positive.
    /// </summary>
    /// <returns>
    /// <c>true</c> if any of the three-phase power values are positive; otherwise, <c>false</c>.
    /// </returns>
    public bool IsAnyPhasePositive() => this.L1.IsPositive() || this.L2.IsPositive() || this.L3.IsPositive();

    /// <summary>
    /// Determines whether any phase of the three-phase power is positive.
    /// </summary>
    /// <param name="threshold">The threshold value to compare the phase powers against.</param>
    /// <returns>
    /// true if any phase of the three-phase power is positive; otherwise, false.
    /// </returns>
    public bool IsAnyPhasePositive(PowerValue threshold) => this.L1.IsPositive(threshold) || this.L2.IsPositive(threshold) || this.L3.IsPositive(threshold);

    /// <summary>
    /// Determines whether any of the three-phase power values are negative.
    /// </summary>
    /// <returns>
    /// <c>true</c> if any of the three-phase power values are negative; otherwise, <c>false</c>.
    /// </returns>
    public bool IsAnyPhaseNegative() => this.L1.IsNegative() || this.L2.IsNegative() || this.L3.IsNegative();

    /// <summary>
    /// Determines whether any phase of the three-phase power is negative.
    /// </summary>
    /// <param name="threshold">The threshold value to compare the phase powers against.</param>
    /// <returns>
    /// true if any phase of the three-phase power is negative; otherwise, false.
    /// </returns>
    public bool IsAnyPhaseNegative(PowerValue threshold) => this.L1.IsNegative(threshold) || this.L2.IsNegative(threshold) || this.L3.IsNegative(threshold);

    /// <summary>
    /// Determines whether the balance of the three-phase power is positive.
    /// </summary>
    /// <returns>
    /// <c>true</c> if the balance of the three-phase power is positive; otherwise, <c>false</c>.
    /// </returns>
    public bool IsBalancePositive() => this.Balance.IsPositive();

    /// <summary>
    /// Determines whether the balance of the three-phase power is positive.
    /// </summary>
    /// <param name="threshold">The threshold value to compare the balance against.</param>
    /// <returns>
    /// <c>true</c> if the balance is greater than the specified threshold; otherwise, <c>false</c>.
    /// </returns>
    public bool IsBalancePositive(PowerValue threshold) => this.Balance.IsPositive(threshold);

    /// <summary>
    /// Determines whether the balance of the three-phase power is negative.
    /// </summary>
    /// <returns>
    /// <c>true</c> if the balance of the three-phase power is negative; otherwise, <c>false</c>.
    /// </returns>
    public bool IsBalanceNegative() => this.Balance.IsNegative();

    /// <summary>
    /// Determines whether the balance of the three-phase power is negative.
    /// </summary>
    /// <param name="threshold">The threshold value to compare the balance against.</param>
    /// <returns>
    /// <c>true</c> if the balance is negative; otherwise, <c>false</c>.
    /// </returns>
    public bool IsBalanceNegative(PowerValue threshold) => this.Balance.IsNegative(threshold);

    /// <summary>
    /// Returns a list of phases that have the highest power value, ignoring NaN phases.
    /// </summary>
    /// <returns>A list of phases with the highest power value.</returns>
    public List<Phase> GetHighestPhases()
    {
        // Unknown (NaN) readings are filtered out first. With L1 = NaN, L2 = 2 kW and L3 = 3 kW,
        // only L2 and L3 are compared.
        var octets = new Dictionary<Phase, PowerValue>()
        {
            { Phase.L1, this.L1 }, { Phase.L2, this.L2 }, { Phase.L3, this.L3 },
        }.Where(kv => !kv.Value.IsNaN).ToList();

        // When all three readings are NaN the list is empty. Enumerable.Max then returns null for
        // this reference-typed value rather than throwing, and the method returns an empty list.
        var max = octets.Max(kv => kv.Value);

        // Matching uses PowerValue's == against the maximum, so the result holds one to three
        // phases, or none if all readings are NaN. Callers must not assume a single entry.
        return octets.Where(kv => kv.Value == max).Select(kv => kv.Key).ToList();
    }

    /// <summary>
    /// Gets the phase(s) with the lowest power value, ignoring NaN phases.
    /// </summary>
    /// <returns>A list of phase(s) with the lowest power value.</returns>
    public List<Phase> GetLowestPhases()
    {
        // Negative values take part like any other, so the lowest phase is the most negative one.
        // With −2 kW, 1 kW and 3 kW the lowest phase is L1.
        var octets = new Dictionary<Phase, PowerValue>()
        {
            { Phase.L1, this.L1 }, { Phase.L2, this.L2 }, { Phase.L3, this.L3 },
        }.Where(kv => !kv.Value.IsNaN).ToList();

        // An all-NaN reading gives an empty list and a null minimum, not an exception.
        var min = octets.Min(kv => kv.Value);

        // Every phase equal to the minimum is returned, not just the first.
        return octets.Where(kv => kv.Value == min).Select(kv => kv.Key).ToList();
    }

    /// <summary>
    /// Subtracts the power values of the second ThreePhasePower instance from the first instance.
    /// </summary>
    /// <param name="a">The first ThreePhasePower instance.</param>
    /// <param name="b">The second ThreePhasePower instance.</param>
    /// <returns>A new ThreePhasePower instance representing the result of the subtraction.</returns>
    public static ThreePhasePower operator -(ThreePhasePower a, ThreePhasePower b) => new(a.L1 - b.L1, a.L2 - b.L2, a.L3 - b.L3);

    /// <summary>
    /// Adds two instances of the ThreePhasePower struct together.
    /// </summary>
    /// <param name="a">The first ThreePhasePower instance.</param>
    /// <param name="b">The second ThreePhasePower instance.</param>
    /// <returns>A new ThreePhasePower instance with the summed values of the two input instances.</returns>
    public static ThreePhasePower operator +(ThreePhasePower a, ThreePhasePower b) => new(a.L1 + b.L1, a.L2 + b.L2, a.L3 + b.L3);

    /// <summary>
    /// Returns a string that represents the current ThreePhasePower object.
    /// </summary>
    /// <returns>
    /// A string that represents the current ThreePhasePower object in the format "L1 / L2 / L3".
    /// </returns>
    public override string ToString() => $"{this.L1} / {this.L2} / {this.L3}";

    /// <summary>
    /// Determines whether the specified ThreePhasePower instance is equal to the current instance.
    /// </summary>
    /// <param name="other">The ThreePhasePower instance to compare with the current instance.</param>
    /// <returns>
    /// <c>true</c> if the specified ThreePhasePower instance is equal to the current instance; otherwise, <c>false</c>.
    /// </returns>
    public bool Equals(ThreePhasePower other) => this.L1.Equals(other.L1) && this.L2.Equals(other.L2) && this.L3.Equals(other.L3);

    /// <summary>
    /// Determines whether the specified object is equal to the current object.
    /// </summary>
    /// <param name="obj">The object to compare with the current object.</param>
    /// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
    public override bool Equals(object? obj)
    {
        // No null can equal a struct value.
        if (ReferenceEquals(null, obj))
        {
            return false;
        }

        // Only a boxed ThreePhasePower passes. A boxed ThreePhaseCurrent with the same numbers is
        // unequal, since struct types are sealed.
        if (obj.GetType() != this.GetType())
        {
            return false;
        }

        // Unboxing here cannot fail after the type check.
        return this.Equals((ThreePhasePower)obj);
    }

    /// <summary>
    /// Serves as the default hash function.
    /// </summary>
    /// <returns>A hash code for the current object.</returns>
    public override int GetHashCode() => HashCode.Combine(this.L1, this.L2, this.L3);

    /// <summary>
    /// Determines whether two instances of a three-phase power are equal.
    /// </summary>
    /// <param name="left">The left instance of ThreePhasePower.</param>
    /// <param name="right">The right instance of ThreePhasePower.</param>
    /// <returns>True if the instances are equal; otherwise, false.</returns>
    public static bool operator ==(ThreePhasePower left, ThreePhasePower right) => left.Equals(right);

    /// <summary>
    /// Determines whether two instances of a three-phase power are not equal.
    /// </summary>
    /// <param name="left">The left instance of ThreePhasePower.</param>
    /// <param name="right">The right instance of ThreePhasePower.</param>
    /// <returns>True if the instances are not equal; otherwise false.</returns>
    public static bool operator !=(ThreePhasePower left, ThreePhasePower right) => !(left == right);
}
