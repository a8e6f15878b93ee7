/*
 * Returns the charge point error delegate for a given slot number.
 */
namespace FentaTo
{
    using ErrorHandler.Interfaces;
    using UnitValues;

    public delegate IChargePointCoreErrorDelegate ErrorHandlerDelegateProviderGetter(SlotNumber slot);
}
