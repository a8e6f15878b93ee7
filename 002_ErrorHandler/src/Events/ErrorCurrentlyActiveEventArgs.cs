/*
 * Carries whether an error is active, plus an optional hash; StartEventing passes null for the
 * hash.
 */
namespace ErrorHandler.Events
{
    public class ErrorCurrentlyActiveEventArgs : EventArgs
    {
        public ErrorCurrentlyActiveEventArgs(bool isActive, ErrorHasher.ErrorHash? errorHash = null)
        {
            IsActive = isActive;
            ErrorHash = errorHash;
        }

        public bool IsActive { get; }
        public ErrorHasher.ErrorHash? ErrorHash { get; }
    }
}
