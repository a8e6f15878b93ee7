using System;
using System.Linq;
using HardwareComponentsShared.Interfaces.Decoders;
using log4net;

namespace HardwareComponentsShared.Decoders
{
    /// <summary>
    /// Validates one meter slot's configuration once, then decodes raw registers with word-order
    /// correction and scaling.
    /// </summary>
    public class ElectricMeterValueDecoder : IElectricMeterValueDecoder
    {
        public enum Endianness
        {
            /// <summary>
            /// Little keeps the received order, where the first register is the most significant
            /// word.
            /// </summary>
            Little,
            /// <summary>
            /// Big reverses the word order before decoding.
            /// </summary>
            Big
        }

        private delegate ushort[] EndiannessCorrectionDelegate(ushort[] input);

        private readonly ILog _logger;
        private readonly EndiannessCorrectionDelegate _correctEndianness;
        private readonly IValueDecoderEngine _decoderEngine;
        private readonly double _scalingFactor;

        /// <summary>
        /// Create a new ElectricMeterValueDecoder
        /// </summary>
        /// <param name="slot">Slot number</param>
        /// <param name="description">Slot description</param>
        /// <param name="decoderEngine">The engine which decodes the actual register</param>
        /// <param name="endianness">the endianness the register is sent from the hardware component</param>
        /// <param name="scalingFactor">Additional scaling factor</param>
        /// <param name="registerSize">The register used for this slot</param>
        /// <exception cref="NotSupportedException">When the register size is not supported by the decoder</exception>
        /// <exception cref="ArgumentOutOfRangeException">Invalid endianness configuration requested</exception>
        public ElectricMeterValueDecoder(
            uint slot,
            string description,
            IValueDecoderEngine decoderEngine,
            Endianness endianness,
            double scalingFactor,
            ushort registerSize)
        {
            // The logger name includes slot and description, so each slot's messages can be told
            // apart.
            _logger = LogManager.GetLogger(GetType().FullName + $"[{slot}/{description}]: ");

            // Zero would turn every reading into zero, so it is rejected up front.
            if (scalingFactor == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(scalingFactor),
                    scalingFactor, "Scaling factor must not be zero");
            }

            // NaN and infinite factors are rejected as well, so any finite factor gives a finite
            // scaled result.
            if (double.IsNaN(scalingFactor))
            {
                throw new ArgumentOutOfRangeException(nameof(scalingFactor),
                    scalingFactor, "Scaling factor must not be NaN");
            }

            if (double.IsNegativeInfinity(scalingFactor))
            {
                throw new ArgumentOutOfRangeException(nameof(scalingFactor),
                    scalingFactor, "Scaling factor must not be -Inf");
            }

            if (double.IsPositiveInfinity(scalingFactor))
            {
                throw new ArgumentOutOfRangeException(nameof(scalingFactor),
                    scalingFactor, "Scaling factor must not be +Inf");
            }

            _scalingFactor = scalingFactor;
            _logger.Info($"Scaling factor: {scalingFactor}");

            // Checked here so that a wrong size fails at construction instead of at the first
            // read.
            if (!decoderEngine.SupportedRegisterSizes.Contains(registerSize))
            {
                throw new NotSupportedException(
                    $"{decoderEngine.GetType().FullName} does not support register size {registerSize}");
            }

            // Resolved once into a delegate, so each read does no branching on endianness.
            switch (endianness)
            {
                case Endianness.Little:
                    _logger.Info("Input is set to little-endian");
                    _correctEndianness = PassThrough;
                    break;
                case Endianness.Big:
                    _logger.Info("Input is set to big-endian");
                    _correctEndianness = InvertOrder;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(endianness), endianness,
                        "Invalid endianness configuration requested");
            }

            _decoderEngine = decoderEngine;
            RegisterSize = registerSize;
        }

        public ushort RegisterSize { get; }

        /// <summary>
        /// Decode the registervalue into a scaled value using the strategy of the decoder engine
        /// </summary>
        /// <param name="registerValue">ModBus register configured for this slot</param>
        /// <returns></returns>
        public double ParseValue(ushort[] registerValue)
        {
            if (registerValue is null) throw new ArgumentNullException(nameof(registerValue));
            // The length must equal the configured size, so the engine's byte-length switch always
            // meets a supported case.
            if (registerValue.Length != RegisterSize)
            {
                throw new ArgumentException(
                    $"Invalid array length. Expected {RegisterSize}, got {registerValue.Length}",
                    nameof(registerValue));
            }

            // Example: a UInt32 raw value of 2305 with factor 0.1 returns 230.5.
            var value = _decoderEngine.Decode(
                    _correctEndianness(registerValue)
                )
                *
                _scalingFactor;
            
            return value;
        }

        /// <summary>
        /// Do not alter the register
        /// </summary>
        private static ushort[] PassThrough(ushort[] input) => input;

        /// <summary>
        /// Revert the register ordering. [0,1,2,3] becomes [3,2,1,0]
        /// </summary>
        private static ushort[] InvertOrder(ushort[] input) => input.Reverse().ToArray();
    }
}
