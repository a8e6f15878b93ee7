/*
 * Carries the error text of the state being signalled to subscribers.
 */
namespace ErrorHandler.Events
{
    public class LastErrorEventArgs : EventArgs
    {
        public LastErrorEventArgs(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
