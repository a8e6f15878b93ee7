/*
 * Immutable value holding whether an error is active, its text and its LED code. The gateway
 * compares one against InitialErrorState, and the handlers use LED code -1 when nothing is active.
 */
namespace ErrorHandler
{
    public readonly struct ErrorState
    {
        public ErrorState(bool isCurrentlyActive, string errorString, int ledCode)
        {
            IsCurrentlyActive = isCurrentlyActive;
            ErrorString = errorString;
            LedCode = ledCode;
        }

        public bool IsCurrentlyActive { get; }
        public string ErrorString { get; }

        public int LedCode { get; }

        public override string ToString()
        {
            // An inactive state with text X and code -1 prints 'X' inactive (-1).
            return $"'{ErrorString}' {(IsCurrentlyActive ? "" : "in")}active ({LedCode})";
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            // Requires a boxed ErrorState of the same type, and all three properties must match.
            if (obj is null ||
                GetType() != obj.GetType())
            {
                return false;
            }

            var other = (ErrorState)obj;
            return
                ErrorString == other.ErrorString &&
                LedCode == other.LedCode &&
                IsCurrentlyActive == other.IsCurrentlyActive;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Combines the same three properties that Equals compares, so equal states get equal
            // hashes.
            var hashCode = -177567199;
            hashCode = hashCode * -1521134295 + ErrorString.GetHashCode();
            hashCode = hashCode * -1521134295 + LedCode.GetHashCode();
            hashCode = hashCode * -1521134295 + IsCurrentlyActive.GetHashCode();
            return hashCode;
        }
    }
}
