/*
 * Tracks the gateway's DLM error flags and one initialization error, turns them into a single
 * ErrorState and hands that state to the inherited signalling. SetInitializationError works only
 * before StartEventing and keeps the most severe error it is given. StartEventing marks the
 * handler running and raises the three events with that stored state. After that, each Set or
 * Unset method changes one flag under _accessLock and calls SignalLatestState. SignalLatestState
 * recomputes the state by a fixed priority and passes it on outside _accessLock.
 */
namespace ErrorHandler
{
    public class ErrorHandlerGateway : ErrorHandlerBase, Interfaces.IErrorHandlerGateway
    {
        /// <summary>
        /// Guards _dlmErrors, _highestInitializationErrorSeverity and the inherited isRunning and
        /// lastSignaledError. No event is raised while it is held, so subscribers may call back
        /// into this class.
        /// </summary>
        private readonly object _accessLock = new object();

        /// <summary>
        /// Keeps DLM state changes signalled one at a time, in the order the state changed.
        /// </summary>
        private readonly object _signalLock = new object();

        /// <summary>
        /// This is a mutable struct held in a field. Statements such as
        /// _dlmErrors.IsOvercurrentActive = true change it in place, whereas copying it to a local
        /// or exposing it as a property would change only a copy.
        /// </summary>
        private DlmErrors _dlmErrors = new DlmErrors()
        {
            IsSmartMeterTimeoutActive = false,
            SlotsWithInvalidCurrent = InvalidCurrentSlots.None,
            IsOvercurrentActive = false,
            IsLoadImbalanceActive = false,
            IsSmartMeterValuesMissing = false
        };

        private int _highestInitializationErrorSeverity;

        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(ErrorHandlerGateway).FullName);

        /// <summary>
        /// Throws if called a second time. The stored state is read under the lock, but the three
        /// events are raised after the lock is released. The result is NoError only when that state
        /// equals the inherited InitialErrorState.
        /// </summary>
        public Interfaces.InitialState StartEventing()
        {
            ErrorState signalState;
            lock (_accessLock)
            {
                if (isRunning)
                {
                    Logger.Warn("Eventing has already been started. ");
                    throw new InvalidOperationException("Eventing has already been started.");
                }

                isRunning = true;
                signalState = lastSignaledError;
            }

            OnErrorCurrentlyActiveChanged(new Events.ErrorCurrentlyActiveEventArgs(signalState.IsCurrentlyActive, null));
            OnLastErrorChanged(new Events.LastErrorEventArgs(signalState.ErrorString));
            OnLedCodeChanged(new Events.LedCodeEventArgs(signalState.LedCode));

            return signalState.Equals(InitialErrorState) ? Interfaces.InitialState.NoError : Interfaces.InitialState.HasInitializationError;
        }

        public void SetInitializationError(Errors.InitializationErrors error)
        {
            lock (_accessLock)
            {
                if (isRunning)
                {
                    Logger.Error($"SetInitializationError can only be used during initialization. Ignoring '{error}'");
                    throw new InvalidOperationException($"Cannot set initialization error when running: {error}");
                }

                var zalvelorError = new ZalveLorError(error);
                // Keeps only a strictly more severe error. With severity 3 stored, a later 2 or 3
                // is ignored and a 5 replaces it. The threshold starts at zero, so an error of
                // severity zero or less is never stored.
                if (zalvelorError.Severity <= _highestInitializationErrorSeverity)
                {
                    // this error is not more severe than the ones we've stored already
                    return;
                }

                _highestInitializationErrorSeverity = zalvelorError.Severity;
                // Writes the state directly without signalling; StartEventing raises it as its
                // first events.
                lastSignaledError = zalvelorError.ToErrorState();
            }
        }

        public void SetDlmSmartMeterTimeout()
        {
            lock (_accessLock)
            {
                _dlmErrors.IsSmartMeterTimeoutActive = true;
            }

            // Runs outside the access lock, so subscribers that call back into this handler cannot
            // deadlock on it.
            SignalLatestState();
        }

        public void UnsetDlmSmartMeterTimeout()
        {
            lock (_accessLock)
            {
                _dlmErrors.IsSmartMeterTimeoutActive = false;
            }

            SignalLatestState();
        }

        public void HandleLoadManagementInvalidCurrentEvent(object? sender, Events.LoadManagementInvalidCurrentEventArgs args)
        {
            if (args.IsInvalidCurrentErrorActive)
            {
                SetLoadManagementInvalidCurrent(args.Slot);
            }
            else
            {
                UnsetLoadManagementInvalidCurrent(args.Slot);
            }
        }

        /// <summary>
        /// Slot n sets bit n-1, so slot 3 ORs in 4. Setting the same slot twice changes nothing,
        /// and any number of set bits reports one InvalidCurrent error.
        /// </summary>
        private void SetLoadManagementInvalidCurrent(uint slot)
        {
            lock (_accessLock)
            {
                switch (slot)
                {
                    case 1: _dlmErrors.SlotsWithInvalidCurrent |= InvalidCurrentSlots.Slot1; break;
                    case 2: _dlmErrors.SlotsWithInvalidCurrent |= InvalidCurrentSlots.Slot2; break;
                    case 3: _dlmErrors.SlotsWithInvalidCurrent |= InvalidCurrentSlots.Slot3; break;
                    case 4: _dlmErrors.SlotsWithInvalidCurrent |= InvalidCurrentSlots.Slot4; break;
                    case 5: _dlmErrors.SlotsWithInvalidCurrent |= InvalidCurrentSlots.Slot5; break;
                    // An unknown slot throws before SignalLatestState is reached. The lock
                    // statement releases _accessLock, and the flags stay as they were.
                    default: throw new ArgumentOutOfRangeException(nameof(slot), slot, null);
                }
            }

            SignalLatestState();
        }

        /// <summary>
        /// Masks out only this slot's bit, so InvalidCurrent stays active until every slot is
        /// cleared. Clearing a slot that is not set changes nothing.
        /// </summary>
        private void UnsetLoadManagementInvalidCurrent(uint slot)
        {
            lock (_accessLock)
            {
                switch (slot)
                {
                    case 1: _dlmErrors.SlotsWithInvalidCurrent &= ~InvalidCurrentSlots.Slot1; break;
                    case 2: _dlmErrors.SlotsWithInvalidCurrent &= ~InvalidCurrentSlots.Slot2; break;
                    case 3: _dlmErrors.SlotsWithInvalidCurrent &= ~InvalidCurrentSlots.Slot3; break;
                    case 4: _dlmErrors.SlotsWithInvalidCurrent &= ~InvalidCurrentSlots.Slot4; break;
                    case 5: _dlmErrors.SlotsWithInvalidCurrent &= ~InvalidCurrentSlots.Slot5; break;
                    default: throw new ArgumentOutOfRangeException(nameof(slot), slot, null);
                }
            }

            SignalLatestState();
        }

        public void SetOvercurrent()
        {
            lock (_accessLock)
            {
                _dlmErrors.IsOvercurrentActive = true;
            }

            SignalLatestState();
        }

        public void UnsetOvercurrent()
        {
            lock (_accessLock)
            {
                _dlmErrors.IsOvercurrentActive = false;
            }

            SignalLatestState();
        }

        public void SetLoadImbalanceExceeded()
        {
            lock (_accessLock)
            {
                _dlmErrors.IsLoadImbalanceActive = true;
            }

            SignalLatestState();
        }

        public void UnsetLoadImbalanceExceeded()
        {
            lock (_accessLock)
            {
                _dlmErrors.IsLoadImbalanceActive = false;
            }

            SignalLatestState();
        }

        public void SetSmartMeterValuesMissing()
        {
            lock (_accessLock)
            {
                _dlmErrors.IsSmartMeterValuesMissing = true;
            }

            SignalLatestState();
        }

        public void UnsetSmartMeterValuesMissing()
        {
            lock (_accessLock)
            {
                _dlmErrors.IsSmartMeterValuesMissing = false;
            }

            SignalLatestState();
        }

        /// <summary>
        /// Signals one change at a time and always reports the newest combined state, so an older
        /// state is never signalled after a newer one.
        /// </summary>
        private void SignalLatestState()
        {
            // _signalLock is taken first and _accessLock only inside it; taking them in the
            // opposite order elsewhere could deadlock. For example, if thread A sets overcurrent
            // while thread B clears it, whichever enters second computes the final flags, and its
            // signal matches them.
            lock (_signalLock)
            {
                ErrorState signalState;
                lock (_accessLock)
                {
                    signalState = GetCurrentErrorState();
                }

                SetNewStateAndSignalErrorOnChange(signalState);
            }
        }

        /// <summary>
        /// Must run inside _accessLock. Flags are checked in this order: timeout, values missing,
        /// overcurrent, load imbalance, invalid current. With timeout and overcurrent both set,
        /// SmartMeterTimeout is reported; after UnsetDlmSmartMeterTimeout, the next signal reports
        /// OverCurrent.
        /// </summary>
        private ErrorState GetCurrentErrorState()
        {
            if (_dlmErrors.IsSmartMeterTimeoutActive)
            {
                return new ZalveLorError(Errors.DlmErrors.SmartMeterTimeout).ToErrorState();
            }

            if (_dlmErrors.IsSmartMeterValuesMissing)
            {
                return new ZalveLorError(Errors.DlmErrors.SmartMeterValuesMissing).ToErrorState();
            }

            if (_dlmErrors.IsOvercurrentActive)
            {
                return new ZalveLorError(Errors.DlmErrors.OverCurrent).ToErrorState();
            }

            if (_dlmErrors.IsLoadImbalanceActive)
            {
                return new ZalveLorError(Errors.DlmErrors.LoadImbalance).ToErrorState();
            }

            if (_dlmErrors.SlotsWithInvalidCurrent != InvalidCurrentSlots.None)
            {
                return new ZalveLorError(Errors.DlmErrors.InvalidCurrent).ToErrorState();
            }

            // With no flag set, the state is inactive, keeps the last error text and uses LED code
            // -1.
            return new ErrorState(false, lastSignaledError.ErrorString, -1);
        }

        private struct DlmErrors
        {
            public bool IsSmartMeterTimeoutActive;
            public InvalidCurrentSlots SlotsWithInvalidCurrent;
            public bool IsOvercurrentActive;
            public bool IsLoadImbalanceActive;
            public bool IsSmartMeterValuesMissing;
        }

        /// <summary>
        /// Slot1 to Slot5 are the bits 1, 2, 4, 8 and 16; all five together make 31.
        /// </summary>
        [Flags]
        private enum InvalidCurrentSlots
        {
            None = 0,

            Slot1 = 1 << 0,
            Slot2 = 1 << 1,
            Slot3 = 1 << 2,
            Slot4 = 1 << 3,
            Slot5 = 1 << 4,
        }
    }
}
