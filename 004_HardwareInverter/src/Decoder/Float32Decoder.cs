/*
 * Decodes a 32-bit IEEE float from a pair of 16-bit registers and rejects the configured invalid
 * pattern and NaN results. An optional caller-supplied function can transform the decoded value.
 * Any exception during decoding is logged and reported as false.
 */
using System;
using System.Linq;
using HardwareInverter.DataTypes;
using HardwareInverter.Interfaces;
using log4net;

namespace HardwareInverter.Decoder
{
    /// <summary>
    /// Decodes two registers into an IEEE single float, low word first.
    /// </summary>
    public class Float32Decoder : IRegisterValueDecoder
    {
        /// <summary>
        /// Optional post-processing applied to the decoded result. When null, the float is returned
        /// unchanged.
        /// </summary>
        private readonly Func<object, object> _convertResultValueFunc;

        public Float32Decoder(ushort[] shorts, Func<object, object> convertResultValueFunc = null)
        {
            InvalidRegisterValue = shorts;
            _convertResultValueFunc = convertResultValueFunc;
        }

        public ushort[] InvalidRegisterValue { get; init; }

        public bool TryParseValue<T>(ushort[] registerValues, out T retValue, RegisterConfig pointConfig = null)
        {
            retValue = default;
            try
            {
                // A register array equal to InvalidRegisterValue marks a point with no value. It
                // is rejected before any byte conversion, without logging.
                if (registerValues.SequenceEqual(InvalidRegisterValue))
                {
                    return false;
                }
                // The chained reverses build a big-endian word sequence and then flip it for
                // little-endian BitConverter. Example: registers {0x0000, 0x3F80} decode to 1.0f.
                var value = BitConverter.ToSingle(registerValues.Reverse()
                    .SelectMany(u => BitConverter.GetBytes(u).Reverse())
                    .Reverse().ToArray());
                // T must be float or a type the boxed float casts to; otherwise the cast throws
                // and the catch returns false. A NaN leaves retValue at default, and that default
                // still goes through the conversion function below.
                retValue = !float.IsNaN(value) ? (T)(object)value : retValue;
                if (_convertResultValueFunc != null)
                {
                    retValue = (T)_convertResultValueFunc(retValue);
                }
                return !float.IsNaN(value);
            }
            catch (Exception ex)
            {
                Logger.Error(
                    $"Cannot decode ${string.Join(",", registerValues)} to a valid float value...%{Environment.NewLine}${ex}");
            }

            return false;
        }

        private static readonly ILog Logger = LogManager.GetLogger(typeof(Float32Decoder).FullName);
    }
}
