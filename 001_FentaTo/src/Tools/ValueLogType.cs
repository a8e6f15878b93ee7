/*
 * When to log a value: never, only on change, or every time.
 */
namespace FentaTo.Tools;

public enum ValueLogType
{
    None,
    ChangedOnly,
    Always
}
