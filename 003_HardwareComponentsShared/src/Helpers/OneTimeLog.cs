/*
 * Logs the first message at one level and every later message at another, so a repeating condition
 * is reported prominently only once. By default the first call uses Error and later calls use
 * None; Reset restores the initial level for the next call.
 */
using System;
using log4net;

namespace HardwareComponentsShared.Helpers
{
    public partial class OneTimeLog
    {
        public enum LogLevel
        {
            Error,
            Warn,
            Info,
            Debug,
            None
        }

        private readonly ILog _logger;
        private readonly LogLevel _initialLevel;
        private readonly LogLevel _subsequentLevel;
        private LogLevel _currentLevel;

        public OneTimeLog(ILog logger,
            LogLevel initialLevel = LogLevel.Error,
            LogLevel subsequentLevel = LogLevel.None)
        {
            _logger = logger;
            _initialLevel = initialLevel;
            _subsequentLevel = subsequentLevel;
            _currentLevel = _initialLevel;
        }

        public void Reset()
        {
            _currentLevel = _initialLevel;
        }

        public void Log(object message)
        {
            var act = GetAction(_currentLevel);
            // The level switches before the null check, so the first call consumes the initial
            // level even when nothing is logged.
            _currentLevel = _subsequentLevel;
            if (act is null)
            {
                return;
            }

            act(message);
        }

        public void Log(Func<object> createMessage)
        {
            var act = GetAction(_currentLevel);
            _currentLevel = _subsequentLevel;
            if (act is null)
            {
                return;
            }

            // The factory runs only when an action exists, so building the message is skipped for
            // levels that produce no action.
            act(createMessage());
        }
    }
}
