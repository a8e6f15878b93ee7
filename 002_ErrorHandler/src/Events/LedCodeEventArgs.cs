/*
 * Carries the LED code of the signalled state, which is -1 when no error is active.
 */
namespace ErrorHandler.Events
{
    public class LedCodeEventArgs : EventArgs
    {
        public LedCodeEventArgs(int code)
        {
            Code = code;
        }

        public int Code { get; }
    }
}
