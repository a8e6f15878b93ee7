/*
 * Turns a charge point communication object into a delegate that applies an incoming KNX value to
 * a given charge point. Each delegate captures the charge point, converts the boxed value and
 * blocks on the charge point's asynchronous call with Wait. ConfigureKnxCurrentUnit sets shared
 * state that the setpoint delegate reads each time it runs, so a unit change also affects
 * delegates created earlier.
 */
using System;
using FentaTo.DataTypes.Enums;
using HardwareComponents.Interfaces.ChargePoints;
using IPelviViaLoaderInterfaces;
using log4net;
using UnitValues;
using HardwareComponents.ChargePoints;
using InterruptionState = HardwareComponents.ChargePoints.InterruptionState;
using OperatingState = HardwareComponents.ChargePoints.OperatingState;

namespace FentaTo
{
    public class ChargePointValueProcessor : IChargePointValueProcessor
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ChargePointValueProcessor).FullName);

        /// <summary>
        /// Stays at the enum's default value until ConfigureKnxCurrentUnit is called.
        /// </summary>
        private CurrentUnit _knxCurrentUnit;

        /// <summary>
        /// Configures the unit used for interpreting incoming KNX values, e.g. for charge current setpoints.
        /// </summary>
        /// <param name="unit">Unit that shall be used for KNX to current conversion</param>
        public void ConfigureKnxCurrentUnit(CurrentUnit unit)
        {
            // GetUnitString throws for an unsupported unit before the assignment below, so the
            // previous unit stays in effect.
            Logger.Info("KNX current values will be interpreted as " + GetUnitString(unit));
            _knxCurrentUnit = unit;
        }

        private string GetUnitString(CurrentUnit unit)
        {
            switch (unit)
            {
                case CurrentUnit.Ampere:
                    return "'A'";
                case CurrentUnit.MilliAmpere:
                    return "'mA'";
                default:
                    // Any unit other than Ampere and MilliAmpere is rejected here.
                    throw new ArgumentOutOfRangeException(nameof(unit), unit, null);
            }
        }

        public ChargePointOperation ChargePointOperationAction(IGridInterruptableChargePoint cp, CoChargePoint co)
        {
            // For this interface type, comparing with default is a null check.
            if (cp == default)
            {
                Logger.Debug($"Charge point instance is null.");
                throw new ArgumentNullException();
            }


            switch (co)
            {
                case CoChargePoint.CoControlStartStopLoading:
                    Logger.Debug($"Function found for co {co} is {nameof(cp.SwitchOperationState)}");
                    return new ChargePointOperation((val) =>
                    {
                        // The unboxing cast throws InvalidCastException unless val is a boxed
                        // bool.
                        bool concreteVal = (bool)val;
                        OperatingState tmp = concreteVal ? OperatingState.Start : OperatingState.Stop;
                        cp.SwitchOperationState(tmp).Wait();
                    });
                case CoChargePoint.CoControlChargingInterruption:
                    Logger.Debug($"Function found for co {co} is {nameof(cp.SwitchInterruptionState)}");
                    return new ChargePointOperation((val) =>
                    {
                        bool concreteVal = (bool)val;
                        // Note the swapped assignments of nonInterrupted and Interrupted!
                        InterruptionState tmp = concreteVal ? InterruptionState.NotInterrupted : InterruptionState.Interrupted;
                        // Wait blocks the caller until the charge point finishes, and any failure
                        // surfaces as an AggregateException.
                        cp.SwitchInterruptionState(tmp).Wait();
                    });
                case CoChargePoint.CoControlUnlockPlug:
                    Logger.Debug($"Function found for co {co} is {nameof(cp.UnlockCarConnection)}");
                    return new ChargePointOperation((val) =>
                    {
                        // The incoming value is ignored, so any telegram on this object unlocks
                        // the plug.
                        cp.UnlockCarConnection().Wait();
                    });
                case CoChargePoint.CoControlChargeCurrentSetpoint:
                    Logger.Debug($"Function found for co {co} is {nameof(cp.SetChargingCurrentSetpoint)}");
                    return new ChargePointOperation((val) =>
                    {
                        try
                        {
                            // Accepts any IConvertible value, including numeric strings, and fails
                            // on null.
                            var concreteVal = Convert.ToDouble(val);
                            // In ETS charge current setpoint is INT 4 Bytes. Which translates to exactly value range [-2147483648 A , 2147483647 A]
                            // see https://www.calimeron.de/knx/glossary/datenpunkttyp/
                            // Rounding away from zero, as only positive values are expected.
                            var mathRoundedVal = Math.Round(concreteVal, 0, MidpointRounding.AwayFromZero);
                            // For example, 15.5 with Ampere rounds to 16 and becomes 16 A, while
                            // with MilliAmpere it becomes 16 mA.
                            CurrentValue cpSetpoint = CurrentValue.FromUnit(mathRoundedVal, _knxCurrentUnit);
                            // If requested charge current setpoint is below min but not zero, do set the min current limit
                            if(cpSetpoint < cp.EtsLoadCurrentLimits.Min && !cpSetpoint.IsZero)
                            {
                                // For example, with a 6 A minimum a request of 3 A becomes 6 A,
                                // and a negative nonzero request also becomes the minimum. An
                                // exact zero skips the clamp and is passed on unchanged.
                                cpSetpoint = cp.EtsLoadCurrentLimits.Min;
                            }
                            // If requested charge current setpoint is above max do set the max current limit
                            else if(cpSetpoint > cp.EtsLoadCurrentLimits.Max)
                            {
                                cpSetpoint = cp.EtsLoadCurrentLimits.Max;
                            }
                            cp.SetChargingCurrentSetpoint(cpSetpoint).Wait();
                        }
                        catch (Exception e)
                        {
                            // Every failure in this block, including one from the charge point
                            // call, reaches the caller as an InvalidCastException with the cause
                            // as inner exception.
                            throw new InvalidCastException("Conversion failed", e);
                        }
                    });
                case CoChargePoint.CoControlPhaseSwitching:
                    Logger.Debug($"Function found for co {co} is {nameof(cp.SwitchNumberOfPhases)}");
                    return new ChargePointOperation((val) =>
                    {
                        bool concreteVal = (bool)val;
                        // True selects three phases and false selects a single phase.
                        SelectablePhases tmp = concreteVal ? SelectablePhases.ThreePhase : SelectablePhases.SinglePhase;
                        cp.SwitchNumberOfPhases(tmp).Wait();
                    });
                default:
                    Logger.Debug($"No function found for co {co}");
                    // Callers receive null for objects without an action and must check before
                    // invoking.
                    return null;
            }
        }
    }
}
