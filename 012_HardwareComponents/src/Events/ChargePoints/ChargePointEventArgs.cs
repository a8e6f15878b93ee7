/*
 * Defines what charge-point events carry: a generic one-value EventArgs with a thin named subclass
 * per kind, a phase-switching state and a fault description of up to four texts.
 */
using System;
using HardwareComponents.ChargePoints;

namespace HardwareComponents.Events.ChargePoints
{
    public enum SelectablePhasesState
    {
        Unknown = 0,
        /// <summary>
        /// SinglePhase and ThreePhase equal their phase counts.
        /// </summary>
        SinglePhase = 1,
        ThreePhase = 3,
        /// <summary>Switching, direction not known.</summary>
        Switching,
        /// <summary>
        /// The switching values count on from ThreePhase: Switching is 4, SwitchingTo1P 5 and
        /// SwitchingTo3P 6, so none collides with a phase count.
        /// </summary>
        SwitchingTo1P,
        SwitchingTo3P
    }

    /// <summary>Carries one value; the named subclasses below are the ones callers name.</summary>
    public class ValueEventArgs<T> : EventArgs
    {
        public ValueEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public class StatusEventArgs : ValueEventArgs<ChargePointStatus>
    {
        public StatusEventArgs(ChargePointStatus value) : base(value)
        {
        }
    }

    public class CarConnectionEventArgs : ValueEventArgs<CarConnection>
    {
        public CarConnectionEventArgs(CarConnection value) : base(value)
        {
        }

        /// <summary>
        /// True only for CarConnected; every other value counts as not connected.
        /// </summary>
        public bool IsConnected => Value == CarConnection.CarConnected;
    }

    public class ChargingCompletedStateEventArgs : ValueEventArgs<ChargingCompletedState>
    {
        public ChargingCompletedStateEventArgs(ChargingCompletedState value) : base(value)
        {
        }
    }

    public class InterruptionStateEventArgs : ValueEventArgs<InterruptionState>
    {
        public InterruptionStateEventArgs(InterruptionState value) : base(value)
        {
        }

        /// <summary>
        /// True only for Interrupted; every other value counts as not interrupted.
        /// </summary>
        public bool IsInterrupted => Value == InterruptionState.Interrupted;
    }

    public class NumberOfSelectablePhasesEventArgs : ValueEventArgs<SelectablePhasesState>
    {
        public NumberOfSelectablePhasesEventArgs(SelectablePhasesState value) : base(value)
        {
        }
    }

    /// <summary>The station's fault information, up to four texts.</summary>
    public class FaultState
    {
        /// <summary>
        /// Only the first text is required and the rest default to empty. The station classes pass
        /// an empty first text when no error is present.
        /// </summary>
        public FaultState(string info1, string info2 = "", string info3 = "", string info4 = "")
        {
            Info1AsString = info1;
            Info2AsString = info2;
            Info3AsString = info3;
            Info4AsString = info4;
        }

        public string Info1AsString { get; }
        public string Info2AsString { get; }
        public string Info3AsString { get; }
        public string Info4AsString { get; }
    }
}
