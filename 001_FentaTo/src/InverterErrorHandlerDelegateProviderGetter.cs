/*
 * Returns the inverter error delegate for an optional solar slot and an optional battery slot.
 */
namespace FentaTo
{
    using ErrorHandler.Interfaces;
    using UnitValues;

    public delegate IInverterErrorDelegate InverterErrorHandlerDelegateProviderGetter(SlotNumber? solarSlot, SlotNumber? batterySlot);
}
