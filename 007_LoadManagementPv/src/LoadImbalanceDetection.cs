using log4net;
using LoadManagementPv.Enums;
using LoadManagementPv.Helpers;
using LoadManagementPv.Interfaces;
using LoadManagementPv.Structs;
using UnitValues;
using Schedulers;
using HardwareComponents.ChargePoints;

namespace LoadManagementPv
{
    /// <summary>
    /// Load imbalance detection functions.
    /// </summary>
    public static class LoadImbalanceDetection
    {
        /// <summary>
        /// Gets the trimmed to fit load imbalance value.
        /// </summary>
        /// <param name="wantToIncrease">The want to increase in A.</param>
        /// <returns>allowed increase</returns>
        public static ThreePhaseCurrent GetTrimmedToFitLoadImbalanceValue(ThreePhaseCurrent wantToIncrease)
        {
            // Always allows zero increase on every phase, whatever is requested, so callers get no
            // extra current from this method.
            return new ThreePhaseCurrent(CurrentValue.CurrentZero, CurrentValue.CurrentZero, CurrentValue.CurrentZero);
        }

    }
}
