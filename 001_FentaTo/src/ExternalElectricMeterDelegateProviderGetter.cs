/*
 * Returns the external electric meter error delegate for a given slot number.
 */
namespace FentaTo
{
    using ErrorHandler.Interfaces;
    using UnitValues;

    public delegate IExternalElectricMeterErrorDelegate ExternalElectricMeterDelegateProviderGetter(SlotNumber slot);
}
