/*
 * Pairs an error type with its state in a value record compared by both fields.
 */
using LoadManagementPv.Enums;

namespace LoadManagementPv.Structs;

public record struct LoadManagementError
{
    public ErrorType SpecifiedErrorType { get; init; }
    public ErrorState SpecifiedErrorState { get; init; }
}
