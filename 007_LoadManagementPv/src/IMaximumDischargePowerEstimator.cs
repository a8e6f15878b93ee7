/*
 * Contract for a discharge power estimate that is exposed as Value and recomputed by Update from a
 * read-only state buffer.
 */
namespace LoadManagementPv;

using Interfaces;
using UnitValues;

public interface IMaximumDischargePowerEstimator
{
    PowerValue Value { get; }

    void Update(IReadOnlyStateBuffer stateBuffer);
}
