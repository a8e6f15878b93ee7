/*
 * Outcome of a sanity check, either passed or failed.
 */
namespace FentaTo
{
    public enum SanityCheckResult
    {
        Passed,
        Failed
    }
}
