/*
 * Tracks the errors that are active on one charge point slot and on its external electric meter,
 * and reduces them to one error state. Each set or clear call turns its input into a hash key and
 * updates a dictionary of active errors under _accessLock. ZalveLorError severity then picks the
 * single most severe entry. The result goes to SetNewStateAndSignalErrorOnChange, which raises
 * events only for changed fields once StartEventing has run. Configuration errors may only be set
 * before StartEventing; they update the stored state silently, and StartEventing then announces
 * the whole state once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ErrorHandler.Errors.Internal;
using ErrorHandler.Events;
using ErrorHandler.Interfaces;
using log4net;

namespace ErrorHandler
{
    public class ErrorHandlerChargePoint : ErrorHandlerBase, IErrorHandlerChargePoint, IErrorHandlerChargePointCore, IErrorHandlerExternalElectricMeter
    {
        /// <summary>
        /// Shifts the meter's function-specific error codes into the ChargePointErrorsInternal
        /// range; for example, code 3 becomes internal value 103.
        /// </summary>
        private const int ExternalElectricMeterOffset = 100;

        public event EventHandler<LoadManagementInvalidCurrentEventArgs> LoadManagementInvalidCurrentChanged;

        /// <summary>
        /// Keyed by ErrorHasher hash value, so there is one entry per error source; setting the
        /// same source again replaces its error instead of adding a second entry.
        /// </summary>
        private readonly Dictionary<uint, ChargePointErrorsInternal> _activeErrors = new();
        private readonly ILog _logger;
        private readonly object _accessLock = new object();

        /// <summary>
        /// Keeps each state change signalled before the next one is computed, so an older state is
        /// never signalled after a newer one.
        /// </summary>
        private readonly object _signalLock = new object();
        /// <summary>
        /// Slot number, used in the logger name and in the load-management event args.
        /// </summary>
        private uint _slot;

        public ErrorHandlerChargePoint(uint slot)
        {
            _logger = LogManager.GetLogger(GetType().FullName + "[" + slot.ToString() + "]: ");
            _slot = slot;
        }

        public void StartEventing()
        {
            ErrorState localCurrentErrorState;
            lock (_accessLock)
            {
                // Repeat calls return without announcing the state again.
                if (isRunning)
                {
                    return;
                }

                isRunning = true;
                localCurrentErrorState = lastSignaledError;
            }

            // All three events fire unconditionally with the state captured under the lock, so
            // subscribers get the current values even when they equal the initial state.
            OnErrorCurrentlyActiveChanged(new ErrorCurrentlyActiveEventArgs(localCurrentErrorState.IsCurrentlyActive));
            OnLastErrorChanged(new LastErrorEventArgs(localCurrentErrorState.ErrorString));
            OnLedCodeChanged(new LedCodeEventArgs(localCurrentErrorState.LedCode));
        }

        public void SetChargePointError(ErrorToOperationRelationship relation, Errors.FunctionSpecificErrors error, ushort specificIdentifier)
        {
            var uniqueHash =
                ErrorHasher.GetHash(ErrorHasher.ErrorClass.ChargePoint, relation, specificIdentifier);
            // NoError removes the entry for this relation and identifier instead of storing it.
            if (error == Errors.FunctionSpecificErrors.NoError)
            {
                ClearError(uniqueHash);
            }
            else
            {
                // The cast keeps the numeric value, so the internal error has the same number as
                // the given one.
                SetError(uniqueHash, (ChargePointErrorsInternal)(ushort)error);
            }
        }

        public void SetChargePointSpecificError()
        {
            SetError(ErrorHasher.GetHash(FunctionUnspecificChargePointErrors.ChargePointSpecificError),
                ChargePointErrorsInternal.ChargePointSpecificError);
        }

        public void UnsetChargePointSpecificError()
        {
            ClearError(ErrorHasher.GetHash(FunctionUnspecificChargePointErrors.ChargePointSpecificError));
        }

        public void SetLoadManagementInvalidCurrentError()
        {
            // This event is raised first, outside both locks and regardless of isRunning, and only
            // then does the error take the normal SetError path.
            OnLoadManagementInvalidCurrentChanged(new LoadManagementInvalidCurrentEventArgs(_slot, true));
            SetError(ErrorHasher.GetHash(FunctionUnspecificChargePointErrors.LoadManagementInvalidCurrent),
                ChargePointErrorsInternal.LoadManagementInvalidCurrent);
        }

        public void UnsetLoadManagementInvalidCurrentError()
        {
            OnLoadManagementInvalidCurrentChanged(new LoadManagementInvalidCurrentEventArgs(_slot, false));
            ClearError(ErrorHasher.GetHash(FunctionUnspecificChargePointErrors.LoadManagementInvalidCurrent));
        }

        public void SetWrongChargerError()
        {
            SetError(ErrorHasher.GetHash(FunctionUnspecificChargePointErrors.WrongChargerFound),
                ChargePointErrorsInternal.WrongChargerFound);
        }

        public void UnsetWrongChargerError()
        {
            ClearError(ErrorHasher.GetHash(FunctionUnspecificChargePointErrors.WrongChargerFound));
        }

        public void SetChargePointNotReachableError()
        {
            SetError(ErrorHasher.GetHash(FunctionUnspecificChargePointErrors.NotReachable),
                ChargePointErrorsInternal.NotReachable);
        }

        public void UnsetChargePointNotReachableError()
        {
            ClearError(ErrorHasher.GetHash(FunctionUnspecificChargePointErrors.NotReachable));
        }

        public void SetCloudError()
        {
            SetError(ErrorHasher.GetHash(FunctionUnspecificChargePointErrors.CloudError),
                ChargePointErrorsInternal.CloudError);
        }

        public void UnsetCloudError()
        {
            ClearError(ErrorHasher.GetHash(FunctionUnspecificChargePointErrors.CloudError));
        }

        public void SetChargePointConfigurationError()
        {
            var uniqueHash =
                ErrorHasher.GetHash(FunctionUnspecificChargePointErrors.Configuration);
            lock (_accessLock)
            {
                if (isRunning)
                {
                    // This path writes lastSignaledError without raising any event, so it is
                    // rejected once eventing has started.
                    throw new InvalidOperationException(
                        "Calling SetChargePointConfigurationError is not allowed when already running");
                }

                AddOrUpdateError(uniqueHash, ChargePointErrorsInternal.Configuration);
                var signaledError = GetCurrentErrorState();

                // Stored without events; StartEventing reports it later, and at severity 120 it
                // outranks every other charge point error.
                lastSignaledError = signaledError;
            }
        }

        public void SetExternalElectricMeterError(ErrorToOperationRelationship relation, Errors.FunctionSpecificErrors error, ushort specificIdentifier)
        {
            var uniqueHash =
                ErrorHasher.GetHash(ErrorHasher.ErrorClass.ExternalElectricMeter, relation, specificIdentifier);
            if (error == Errors.FunctionSpecificErrors.NoError)
            {
                ClearError(uniqueHash);
            }
            else
            {
                // The offset is applied only to real errors, because NoError was handled above.
                SetError(uniqueHash, (ChargePointErrorsInternal)(ushort)((ushort)error + ExternalElectricMeterOffset));
            }
        }

        public void SetExternalElectricMeterSpecificError()
        {
            SetError(ErrorHasher.GetHash(FunctionUnspecificExternalElectricMeterErrors.ExternalElectricMeterSpecificError),
                ChargePointErrorsInternal.ExternalElectricMeterSpecificError);
        }

        public void UnsetExternalElectricMeterSpecificError()
        {
            ClearError(ErrorHasher.GetHash(FunctionUnspecificExternalElectricMeterErrors.ExternalElectricMeterSpecificError));
        }

        public void SetExternalElectricMeterNotReachableError()
        {
            SetError(ErrorHasher.GetHash(FunctionUnspecificExternalElectricMeterErrors.NotReachable),
                ChargePointErrorsInternal.NotReachableExternalElectricMeter);
        }

        public void UnsetExternalElectricMeterNotReachableError()
        {
            ClearError(ErrorHasher.GetHash(FunctionUnspecificExternalElectricMeterErrors.NotReachable));
        }

        public void SetExternalElectricMeterConfigurationError()
        {
            var uniqueHash =
                ErrorHasher.GetHash(FunctionUnspecificExternalElectricMeterErrors.Configuration);
            lock (_accessLock)
            {
                if (isRunning)
                {
                    throw new InvalidOperationException(
                        "Calling SetExternalElectricMeterConfigurationError is not allowed when already running");
                }

                AddOrUpdateError(uniqueHash, ChargePointErrorsInternal.ConfigurationExternalElectricMeter);
                var signaledError = GetCurrentErrorState();

                lastSignaledError = signaledError;
            }
        }

        private void AddOrUpdateError(ErrorHasher.ErrorHash uniqueHash, ChargePointErrorsInternal error)
        {
            // Add alone would throw on a repeated key, so an existing entry is overwritten
            // instead.
            if (_activeErrors.ContainsKey(uniqueHash.Value))
            {
                _activeErrors[uniqueHash.Value] = error;
            }
            else
            {
                _activeErrors.Add(uniqueHash.Value, error);
            }
        }

        private void SetError(ErrorHasher.ErrorHash uniqueHash, ChargePointErrorsInternal error)
        {
            // The lock order is _signalLock, then _accessLock; ClearError uses the same order.
            lock (_signalLock)
            {
                ErrorState localLastSignaledError;
                lock (_accessLock)
                {
                    // Logs at Info when the source is new or its error differs, and at Debug when
                    // the same error is set again.
                    if (!_activeErrors.ContainsKey(uniqueHash.Value) || _activeErrors[uniqueHash.Value] != error)
                    {
                        _logger.Info($"Set error {error.ToString()} ({uniqueHash})");
                    }
                    else
                    {
                        _logger.Debug($"Set error {error.ToString()} ({uniqueHash})");
                    }

                    AddOrUpdateError(uniqueHash, error);
                    // The state is computed while the entry is still present, so a one-shot error
                    // below is still signalled.
                    localLastSignaledError = GetCurrentErrorState();

                    // These two errors are one-shot: they are signalled once and then removed, so
                    // the next set or clear recomputes without them. Example: with NotReachable
                    // (80) active, setting ValueOutOfRange (40) still yields NotReachable. With
                    // nothing else active, it yields an active "ValOutOfRange" state that lasts
                    // until the next call.
                    if (error == ChargePointErrorsInternal.ValueOutOfRange ||
                        error == ChargePointErrorsInternal.OperationCurrentlyNotPossible)
                    {
                        _activeErrors.Remove(uniqueHash.Value);
                    }
                }

                // Runs inside _signalLock but outside _accessLock, so event handlers execute
                // without holding the dictionary lock.
                SetNewStateAndSignalErrorOnChange(localLastSignaledError, uniqueHash);
            }
        }

        private void ClearError(ErrorHasher.ErrorHash uniqueHash)
        {
            lock (_signalLock)
            {
                ErrorState localLastSignaledError;
                lock (_accessLock)
                {
                    // Clearing an unknown hash is not an error; it only skips the log line, and
                    // the state is still recomputed and passed on.
                    if (_activeErrors.Remove(uniqueHash.Value))
                    {
                        _logger.Info($"Clear error ({uniqueHash:X4})");
                    }

                    localLastSignaledError = GetCurrentErrorState();
                }

                SetNewStateAndSignalErrorOnChange(localLastSignaledError, uniqueHash);
            }
        }

        private ErrorState GetCurrentErrorState()
        {
            // With no active errors, the state becomes inactive with LED code -1 but keeps the
            // previous text. Example: clearing the only NotReachable error gives inactive,
            // "NotReachable", -1, so the active-flag and LED events fire but LastErrorChanged does
            // not.
            if (_activeErrors.Count == 0)
            {
                return new ErrorState(false, lastSignaledError.ErrorString, -1);
            }
            
            // Max orders the entries through ZalveLorError.CompareTo, which looks at severity
            // only, so entries of equal severity compare as equal. Callers hold _accessLock while
            // this runs.
            return _activeErrors.Select(entry => new ZalveLorError(entry.Value)).ToList().Max()
                .ToErrorState();
        }

        protected virtual void OnLoadManagementInvalidCurrentChanged(LoadManagementInvalidCurrentEventArgs e)
        {
            LoadManagementInvalidCurrentChanged?.Invoke(this, e);
        }
    }
}
