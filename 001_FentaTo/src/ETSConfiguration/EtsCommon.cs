using HardwareComponents.ChargePoints;
using static IPelviViaLoaderInterfaces.IPelviViaConnector;

namespace FentaTo.ETSConfiguration
{
    /// <summary>
    /// Structure for common ETS application configuration.
    /// </summary>
    public struct EtsCommon
    {
        /// <summary>
        /// Count of configured charge points.
        /// </summary>
        public byte CountOfChargePoints;

        /// <summary>
        /// Count of configured solar inverters.
        /// </summary>
        public byte CountOfSolarInverter;

        /// <summary>
        /// Gets or sets a value indicating whether activate RtuTermination.
        /// </summary>
        public bool ActivateRtuTermination;

        /// <summary>
        /// Gets or sets a value indicating whether PV functions are enabled.
        /// </summary>
        public bool PvEnabled { get; set; }

        /// <summary>
        /// Gets or sets all send thresholds.
        /// </summary>
        public Thresholds Thresholds;

        /// <summary>
        /// Gets or sets all send behaviors.
        /// </summary>
        public SendingBehaviors SendingBehaviors;

        /// <summary>
        /// Gets or sets how EnergyBox should handle a grid interruption.
        /// </summary>
        public GridInterruptionType GridInterruption;

        /// <summary>
        /// Gets or sets the DPT Code for current values (objects 5111, 5112, and 5113).
        /// </summary>
        public byte CurrentDptCode;

        /// <summary>
        /// Gets or sets the DPT Code for power values (objects 5121, 5122, and 5123).
        /// </summary>
        public byte PowerDptCode;

        /// <summary>
        /// Gets or sets the DPT Code for energy values (objects 5131, 5132, and 5133).
        /// </summary>
        public byte EnergyDptCode;

        /// <summary>
        /// Gets or sets a value indicating whether domestic storage system are present.
        /// </summary>
        public bool UseBatteryInverter;

        /// <summary>
        /// Gets or sets a value indicating whether output of the selected measuring point also to KNX.
        /// </summary>
        public bool MeasuringPointToKnx { get; set; }

        /// <summary>
        /// Gets or sets the assignment of the measuring point to a type.
        /// </summary>
        public EtsConfiguration.MeasuringPointType MeasuringPointType;

        /// <summary>
        /// Gets or sets the NE-slot for the measuring point.
        /// </summary>
        public byte MeasuringPointDeviceSlot;

        /// <summary>
        /// Initializes a new instance of the <see cref="EtsCommon"/> struct.
        /// </summary>
        public EtsCommon()
        {
            // SendingBehaviors stays null until the configuration sets it, so callers must assign
            // it before use.
            CountOfChargePoints = 0;
            CountOfSolarInverter = 0;
            ActivateRtuTermination = false;
            Thresholds = default;
            SendingBehaviors = null;
            GridInterruption = default;
            CurrentDptCode = 0;
            PowerDptCode = 0;
            EnergyDptCode = 0;
            UseBatteryInverter = false;
            MeasuringPointType = EtsConfiguration.MeasuringPointType.None;
            MeasuringPointDeviceSlot = 0;
            PvEnabled = false;
            MeasuringPointToKnx = false;
        }
    }
}
