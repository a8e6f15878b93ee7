using System;
using UnitValues;

namespace LoadManagementPv.Structs;

/// <summary>
/// Represents a control unit that can determine when to change amperage for controlled equipment.
/// </summary>
public struct LmControlUnit
{
    /// <summary>
    /// Gets or sets the current value used to determine when to change amperage for Power layers loads.
    /// </summary>
    /// <value>
    /// The current value for Power layers loads.
    /// </value>
    public ThreePhaseCurrent CurrentForPowerLayers { get; set; }

    /// <summary>
    /// Gets or sets the current value used to determine when to change amperage for ECO layer loads.
    /// </summary>
    /// <value>
    /// The current value for ECO layer loads.
    /// </value>
    public CurrentValue CurrentSumForEcoLayers { get; set; }

    /// <summary>
    /// Represents the zero values for a control unit.
    /// </summary>
    public static readonly LmControlUnit LmControlUnitZero = new()
    {
        CurrentForPowerLayers = ThreePhaseCurrent.ThreePhaseCurrentZero,
        CurrentSumForEcoLayers = CurrentValue.CurrentZero,
    };

    /// <summary>
    /// Adds two LmControlUnit instances together and returns the result.
    /// </summary>
    /// <param name="a1">The first LmControlUnit instance.</param>
    /// <param name="a2">The second LmControlUnit instance.</param>
    /// <returns>The sum of the two LmControlUnit instances.</returns>
    public static LmControlUnit operator +(LmControlUnit a1, LmControlUnit a2)
    {
        // a1 is a copy passed by value, so changing it and returning it leaves the caller's
        // operands untouched. A default LmControlUnit holds null currents rather than zeros, so
        // sums should start from LmControlUnitZero.
        a1.CurrentForPowerLayers += a2.CurrentForPowerLayers;
        // The eco part is one summed current with no per-phase split, so it is added on its own
        // beside the three phases.
        a1.CurrentSumForEcoLayers += a2.CurrentSumForEcoLayers;
        return a1;
    }

    /// <summary>
    /// Subtracts the current values of two LmControlUnit instances.
    /// </summary>
    /// <param name="a1">The first LmControlUnit instance.</param>
    /// <param name="a2">The second LmControlUnit instance.</param>
    /// <returns>The result of subtracting the current values of the two instances.</returns>
    public static LmControlUnit operator -(LmControlUnit a1, LmControlUnit a2)
    {
        // Per-phase results are not clamped. An L1 of 6 A minus an L1 of 10 A gives −4 A, which
        // the negative checks can then detect.
        a1.CurrentForPowerLayers -= a2.CurrentForPowerLayers;
        // The eco sum is subtracted the same way and can likewise drop below zero.
        a1.CurrentSumForEcoLayers -= a2.CurrentSumForEcoLayers;
        return a1;
    }

    /// <summary>
    /// Determines whether any phase is positive.
    /// </summary>
    /// <returns>
    /// <c>true</c> if any phase is positive; otherwise, <c>false</c>.
    /// </returns>
    public readonly bool IsAnyPhasePositive() => this.IsAnyPhasePositive(CurrentValue.CurrentZero);

    /// <summary>
    /// Determines whether any phase is positive.
    /// </summary>
    /// <returns>
    /// <c>true</c> if any phase is positive; otherwise, <c>false</c>.
    /// </returns>
    public readonly bool IsAnyPhasePositive(CurrentValue epsilon) => this.CurrentForPowerLayers.IsAnyPhasePositive(epsilon) || this.CurrentSumForEcoLayers.IsPositive(epsilon);

    /// <summary>
    /// Determines whether any phase is negative.
    /// </summary>
    /// <returns>
    /// <c>true</c> if any phase is negative; otherwise, <c>false</c>.
    /// </returns>
    public readonly bool IsAnyPhaseNegative() => this.IsAnyPhaseNegative(CurrentValue.CurrentZero);

    /// <summary>
    /// Determines whether any phase is negative.
    /// </summary>
    /// <returns>
    /// <c>true</c> if any phase is negative; otherwise, <c>false</c>.
    /// </returns>
    public readonly bool IsAnyPhaseNegative(CurrentValue epsilon) => this.CurrentForPowerLayers.IsAnyPhaseNegative(epsilon) || this.CurrentSumForEcoLayers.IsNegative(epsilon);

    /// <summary>
    /// Determines whether the specified LmControlUnit is equal to the current LmControlUnit.
    /// </summary>
    /// <param name="other">The LmControlUnit to compare to the current LmControlUnit.</param>
    /// <returns>true if the specified LmControlUnit is equal to the current LmControlUnit; otherwise, false.</returns>
    public readonly bool Equals(LmControlUnit other) => this.CurrentForPowerLayers.Equals(other.CurrentForPowerLayers) && this.CurrentSumForEcoLayers.Equals(other.CurrentSumForEcoLayers);

    /// <summary>
    /// Overrides the Equals method to compare this object with another object.
    /// </summary>
    /// <param name="obj">The object to compare with this instance.</param>
    /// <returns>True if the specified object is equal to this instance; otherwise, false.</returns>
    public override readonly bool Equals(object? obj)
    {
        // A null object cannot equal a struct value.
        if (obj is null)
        {
            return false;
        }

        // Structs are sealed, so only a boxed LmControlUnit passes and no other type can match.
        if (obj.GetType() != this.GetType())
        {
            return false;
        }

        // Equality requires all three phases and the eco sum to match.
        return this.Equals((LmControlUnit)obj);
    }

    /// <summary>
    /// Calculates the hash code for the LmControlUnit.
    /// </summary>
    /// <returns>The hash code for the LmControlUnit.</returns>
    public override readonly int GetHashCode() => HashCode.Combine(this.CurrentForPowerLayers, this.CurrentSumForEcoLayers);

    /// <summary>
    /// Determines whether two LmControlUnit instances are equal.
    /// </summary>
    /// <param name="left">The first LmControlUnit instance to compare.</param>
    /// <param name="right">The second LmControlUnit instance to compare.</param>
    /// <returns>True if the two instances are equal; otherwise, false.</returns>
    public static bool operator ==(LmControlUnit left, LmControlUnit right) => left.Equals(right);

    /// <summary>
    /// Determines whether two LmControlUnit instances are not equal.
    /// </summary>
    /// <param name="left">The first LmControlUnit instance to compare.</param>
    /// <param name="right">The second LmControlUnit instance to compare.</param>
    /// <returns>True if the two instances are not equal; otherwise, false.</returns>
    public static bool operator !=(LmControlUnit left, LmControlUnit right) => !(left == right);

    /// <summary>
    /// Returns a string that represents the current LmControlUnit object.
    /// </summary>
    /// <returns>
    /// A string that represents the current LmControlUnit object.
    /// </returns>
    public override readonly string ToString() => $"P:{this.CurrentForPowerLayers} E:{this.CurrentSumForEcoLayers}";
}
