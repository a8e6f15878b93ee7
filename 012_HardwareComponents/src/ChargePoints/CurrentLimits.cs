/*
 * Holds two fixed pairs of bounds: the lowest and highest charging current a charge point may use,
 * and the two internal temperatures between which the temperature warning keeps its last state.
 */
using UnitValues;

namespace HardwareComponents.ChargePoints
{
    public class CurrentLimits
    {
        public CurrentLimits(CurrentValue min, CurrentValue max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Builds a new instance from another's Min and Max; passing null throws a
        /// NullReferenceException when copy.Min is read.
        /// </summary>
        public CurrentLimits(CurrentLimits copy) : this(copy.Min, copy.Max)
        {
        }

        public CurrentValue Min { get; }

        public CurrentValue Max { get; }

        public override string ToString() => $"[{Min}, {Max}]";
    }

    /// <summary>The internal temperature raises the warning above Upper and clears it below Lower.</summary>
    public class TemperatureWarningLimits
    {
        /// <summary>
        /// Both values are stored as given, in the order lower then upper.
        /// </summary>
        public TemperatureWarningLimits(TemperatureValue lower, TemperatureValue upper)
        {
            Lower = lower;
            Upper = upper;
        }

        public TemperatureValue Lower { get; }

        public TemperatureValue Upper { get; }
    }
}
