/*
 * Keeps the most recently signalled error state and raises change events for its active flag, its
 * text and its LED code. Subclasses build a new ErrorState and pass it to
 * SetNewStateAndSignalErrorOnChange. That method swaps the state in under a lock and compares each
 * of the three fields with the previous state. Only changed fields raise their event, and only
 * while isRunning is set. The events fire after the lock is released, in the order active flag,
 * text, LED code.
 */
using System;
using ErrorHandler.Events;

namespace ErrorHandler
{
    public class ErrorHandlerBase
    {
        public event EventHandler<LastErrorEventArgs> LastErrorChanged;

        public event EventHandler<ErrorCurrentlyActiveEventArgs> ErrorCurrentlyActiveChanged;

        public event EventHandler<LedCodeEventArgs> LedCodeChanged;

        /// <summary>
        /// Starting state: inactive, text "No Error", LED code -1.
        /// </summary>
        protected static readonly ErrorState InitialErrorState = new ErrorState(false, "No Error", -1);
        protected ErrorState lastSignaledError = InitialErrorState;

        /// <summary>
        /// Set by subclasses; while it is false, state updates are recorded without raising events.
        /// </summary>
        protected bool isRunning;
        private readonly object lastSignaledErrorLock = new object();

        public ErrorHandlerBase()
        {
        }

        protected virtual void OnLastErrorChanged(LastErrorEventArgs e)
        {
            LastErrorChanged?.Invoke(this, e);
        }

        protected virtual void OnErrorCurrentlyActiveChanged(ErrorCurrentlyActiveEventArgs e)
        {
            ErrorCurrentlyActiveChanged?.Invoke(this, e);
        }

        protected virtual void OnLedCodeChanged(LedCodeEventArgs e)
        {
            LedCodeChanged?.Invoke(this, e);
        }

        protected void SetNewStateAndSignalErrorOnChange(ErrorState newState, ErrorHasher.ErrorHash? uniqueHash = null)
        {
            var isActiveWasChanged = false;
            var isErrorStringChanged = false;
            var isLedCodeChanged = false;
            lock (lastSignaledErrorLock)
            {
                // When not running, all three flags stay false, so nothing is raised, but the new
                // state still replaces the old one.
                if (isRunning)
                {
                    isActiveWasChanged = !lastSignaledError.IsCurrentlyActive.Equals(newState.IsCurrentlyActive);
                    isErrorStringChanged = !lastSignaledError.ErrorString.Equals(newState.ErrorString);
                    isLedCodeChanged = !lastSignaledError.LedCode.Equals(newState.LedCode);
                }

                lastSignaledError = newState;
            }

            if (isActiveWasChanged)
            {
                // Only the active-flag event receives the hash of the triggering error; it is null
                // when the caller passes none.
                OnErrorCurrentlyActiveChanged(new ErrorCurrentlyActiveEventArgs(newState.IsCurrentlyActive, uniqueHash));
            }

            if (isErrorStringChanged)
            {
                OnLastErrorChanged(new LastErrorEventArgs(newState.ErrorString));
            }

            if (isLedCodeChanged)
            {
                OnLedCodeChanged(new LedCodeEventArgs(newState.LedCode));
            }
        }
    }
}
