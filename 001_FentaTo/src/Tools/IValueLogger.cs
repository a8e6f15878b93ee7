/*
 * Stores log settings per co number and logs a value together with its ValueSetState.
 */
using FentaTo.Values;

namespace FentaTo.Tools
{
    public interface IValueLogger
    {
        void SetupLogSettings(uint coNumber, ValueLogSettings logSettings);
        void ExecuteLog(uint coNumber, object value, ValueSetState valueSetState);
    }
}
