/*
 * Tracks every active inverter error in a dictionary and reports the most severe one through the
 * inherited signalling. Each Set or Unset call builds an ErrorHash, either from an operation
 * relation and an identifier or from a fixed inverter error. It then adds or removes the matching
 * entry under _accessLock, recomputes the state with GetCurrentErrorState, and passes the state
 * with the hash to SetNewStateAndSignalErrorOnChange outside the lock.
 * SetInverterConfigurationError must come before StartEventing; it stores the state without
 * signalling, and StartEventing raises it as its first events.
 */
namespace ErrorHandler
{
    public class ErrorHandlerInverter : ErrorHandlerBase, Interfaces.IErrorHandlerInverter
    {
        private readonly object _accessLock = new object();

        /// <summary>
        /// Keyed by ErrorHash.Value rather than by the hash struct, so hashes built separately from
        /// the same inputs reach the same entry. Setting the same key again overwrites the stored
        /// error.
        /// </summary>
        private readonly Dictionary<uint, Errors.InverterErrors> _activeErrors = new Dictionary<uint, Errors.InverterErrors>();

        private readonly log4net.ILog _logger;

        /// <summary>
        /// Built once. The other fixed hashes are rebuilt on each call, which yields the same Value
        /// every time.
        /// </summary>
        private readonly ErrorHasher.ErrorHash _hashSolarInverterSpecificError = ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificInverterErrors.SolarInverterSpecificError);

        private readonly ErrorHasher.ErrorHash _hashBatteryInverterSpecificError = ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificInverterErrors.BatteryInverterSpecificError);

        /// <summary>
        /// Each slot gets its own logger name, so log lines show which inverter they came from.
        /// </summary>
        public ErrorHandlerInverter(uint slot)
        {
            _logger = log4net.LogManager.GetLogger(GetType().FullName + "[" + slot + "]: ");
        }

        /// <summary>
        /// A second call returns without raising anything, whereas the gateway throws in that case.
        /// The events are raised outside _accessLock, using the state stored before starting.
        /// </summary>
        public void StartEventing()
        {
            ErrorState signalState;
            lock (_accessLock)
            {
                if (isRunning)
                {
                    return;
                }

                isRunning = true;
                signalState = lastSignaledError;
            }

            OnErrorCurrentlyActiveChanged(new Events.ErrorCurrentlyActiveEventArgs(signalState.IsCurrentlyActive, null));
            OnLastErrorChanged(new Events.LastErrorEventArgs(signalState.ErrorString));
            OnLedCodeChanged(new Events.LedCodeEventArgs(signalState.LedCode));
        }

        /// <summary>
        /// Read and Write on the same identifier are separate errors: for identifier 7, Read gives
        /// upper word 201 and Write gives 202. NoError clears only that key. Other values are cast
        /// by number, so Communication (3) becomes InverterErrors.Communication.
        /// </summary>
        public void SetInverterError(ErrorToOperationRelationship relation, Errors.FunctionSpecificErrors error, ushort specificIdentifier)
        {
            var uniqueHash = ErrorHasher.GetHash(ErrorHasher.ErrorClass.Inverter, relation, specificIdentifier);
            if (error == Errors.FunctionSpecificErrors.NoError)
            {
                ClearError(uniqueHash);
            }
            else
            {
                SetError(uniqueHash, (Errors.InverterErrors)error);
            }
        }

        public void SetSolarInverterSpecificError()
        {
            SetError(_hashSolarInverterSpecificError, Errors.InverterErrors.SolarInverterSpecificError);
        }

        public void UnsetSolarInverterSpecificError()
        {
            ClearError(_hashSolarInverterSpecificError);
        }

        public void SetBatteryInverterSpecificError()
        {
            SetError(_hashBatteryInverterSpecificError, Errors.InverterErrors.BatteryInverterSpecificError);
        }

        public void UnsetBatteryInverterSpecificError()
        {
            ClearError(_hashBatteryInverterSpecificError);
        }

        public void SetWrongInverterError()
        {
            SetError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificInverterErrors.WrongInverterFound), Errors.InverterErrors.WrongComponentFound);
        }

        public void UnsetWrongInverterError()
        {
            ClearError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificInverterErrors.WrongInverterFound));
        }

        public void SetInverterNotReachableError()
        {
            SetError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificInverterErrors.NotReachable), Errors.InverterErrors.NotReachable);
        }

        public void UnsetInverterNotReachableError()
        {
            ClearError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificInverterErrors.NotReachable));
        }

        /// <summary>
        /// Throws once running. The entry is added and lastSignaledError is set directly, without
        /// signalling.
        /// </summary>
        public void SetInverterConfigurationError()
        {
            var uniqueHash = ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificInverterErrors.Configuration);

            lock (_accessLock)
            {
                if (isRunning)
                {
                    throw new InvalidOperationException("Calling SetInverterConfigurationError is not allowed when already running");
                }

                AddOrUpdateError(uniqueHash, Errors.InverterErrors.Configuration);

                var errorState = GetCurrentErrorState();
                lastSignaledError = errorState;
            }
        }

        private void AddOrUpdateError(ErrorHasher.ErrorHash uniqueHash, Errors.InverterErrors error)
        {
            _activeErrors[uniqueHash.Value] = error;
        }

        private void SetError(ErrorHasher.ErrorHash uniqueHash, Errors.InverterErrors error)
        {
            ErrorState signalState;
            lock (_accessLock)
            {
                // Logs at Info only when the entry is new or its error changes; repeats of the
                // same error are logged at Debug.
                if (!_activeErrors.ContainsKey(uniqueHash.Value) || _activeErrors[uniqueHash.Value] != error)
                {
                    _logger.Info($"Set error {error} ({uniqueHash})");
                }
                else
                {
                    _logger.Debug($"Set error {error} ({uniqueHash})");
                }

                AddOrUpdateError(uniqueHash, error);

                signalState = GetCurrentErrorState();
            }

            SetNewStateAndSignalErrorOnChange(signalState, uniqueHash);
        }

        private void ClearError(ErrorHasher.ErrorHash uniqueHash)
        {
            ErrorState signalState;
            lock (_accessLock)
            {
                // Removing a key that is not present is allowed. The state is still recomputed and
                // passed on; only the Info log is skipped.
                if (_activeErrors.Remove(uniqueHash.Value))
                {
                    _logger.Info($"Clear error ({uniqueHash})");
                }

                signalState = GetCurrentErrorState();
            }

            SetNewStateAndSignalErrorOnChange(signalState, uniqueHash);
        }

        /// <summary>
        /// Must be called inside _accessLock. The most severe active error is reported, as ordered
        /// by ZalveLorError.
        /// </summary>
        private ErrorState GetCurrentErrorState()
        {
            // With no active errors, the state is inactive, keeps the last error text and uses LED
            // code -1. Past this check Count is above zero, so Max always has an element.
            if (_activeErrors.Count == 0)
            {
                return new ErrorState(false, lastSignaledError.ErrorString, -1);
            }

            return _activeErrors.Select(entry =>
            {
                return new ZalveLorError(entry.Value);
            }).ToList().Max().ToErrorState();
        }
    }
}
