/*
 * Runs each calculation into the first layer control, using a state buffer passed by ref and the
 * current reservations, and reports smart meter value completeness through a callback.
 */
namespace LoadManagementPv.Interfaces;

using System;

using Enums;
using Structs;

public interface IMeasurementAndControl : ILayerMeasurements
{
    ILmLayerControl? FirstLmLayer { set; }

    LmConfig LmConfig { init; }

    Action<SmartMeterValueState>? OnSmartMeterValueStateChanged { get; set; }

    void TriggerCalculation(ref IReadOnlyStateBuffer stateValues, ThreePhaseCurrent currentReservations);
}
