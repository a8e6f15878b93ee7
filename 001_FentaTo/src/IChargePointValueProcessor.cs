/*
 * Sets the KNX current unit and returns the ChargePointOperation to run for a given charge point
 * and CoChargePoint.
 */
namespace FentaTo
{
    using DataTypes.Enums;
    using HardwareComponents.Interfaces.ChargePoints;
    using UnitValues;

    public interface IChargePointValueProcessor
    {
        void ConfigureKnxCurrentUnit(CurrentUnit unit);

        ChargePointOperation ChargePointOperationAction(IGridInterruptableChargePoint cp, CoChargePoint co);
    }
}
