/*
 * Exposes a phase count derived from the three phase currents it is given, with Reset to start
 * over.
 */
using LoadManagementPv.Enums;

using UnitValues;

namespace LoadManagementPv.Interfaces;

public interface IPhasesDetector
{
    CurrentValue CurrentL1 { set; }

    CurrentValue CurrentL2 { set; }

    CurrentValue CurrentL3 { set; }

    void Reset();

    NumberOfPhases Phases { get; }
}
