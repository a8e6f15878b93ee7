/*
 * Answers whether a phase switch is allowed at the time of the call.
 */
namespace LoadManagementPv.Interfaces;

public interface IPhaseSwitchLock
{
    bool SwitchAllowed();
}
