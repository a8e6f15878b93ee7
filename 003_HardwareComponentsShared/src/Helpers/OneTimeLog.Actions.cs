/*
 * Maps a log level to the logger method that writes it; a level without a mapping gives null,
 * which callers must check.
 */
using System;

namespace HardwareComponentsShared.Helpers
{
    public partial class OneTimeLog
    {
        private Action<object>? GetAction(LogLevel level)
        {
            return level switch
            {
                LogLevel.Error => _logger.Error,
                LogLevel.Warn => _logger.Warn,
                LogLevel.Info => _logger.Info,
                LogLevel.Debug => _logger.Debug,
                _ => null
            };
        }
    }
}
