/*
 * Decodes an integer register value followed by a one-register power-of-ten exponent and
 * multiplies them into the requested numeric type. The constructor limits TInt to short, ushort,
 * int or uint, and ToRegisterSize<TInt>() gives the integer's register count. The register right
 * after the integer is read as a signed short exponent. Invalid markers are compared only over the
 * integer's registers, so the exponent register never counts toward an invalid match.
 */
using System;
using System.Linq;
using HardwareInverter.DataTypes;

namespace HardwareInverter.Decoder
{
    public class IntScaleFactorDecoder<TInt> : RegisterValueDecoder where TInt : struct
    {
        public IntScaleFactorDecoder(ushort[] invalidRegisterValue = null)
            : base(invalidRegisterValue ?? CreateInvalidRegisterValue())
        {
            if (typeof(TInt) != typeof(short) && typeof(TInt) != typeof(ushort) && typeof(TInt) != typeof(int) &&
                typeof(TInt) != typeof(uint))
            {
                throw new ArgumentException($"Type '{typeof(TInt)}' is not valid.");
            }
        }

        /// <summary>
        /// Runs inside the base constructor call, before the type check below. Unsupported types
        /// get an empty array here, and then the constructor throws for them anyway.
        /// </summary>
        private static ushort[] CreateInvalidRegisterValue() => Type.GetTypeCode(typeof(TInt)) switch
        {
            TypeCode.Int16 => new ushort[] { 32768, 32768 },
            TypeCode.UInt16 => new ushort[] { 65535, 32768 },
            TypeCode.Int32 => new ushort[] { 32768, 0, 32768 },
            TypeCode.UInt32 => new ushort[] { 65535, 65535, 32768 },
            _ => Array.Empty<ushort>()
        };

        public override bool TryParseValue<TNum>(ushort[] registerValues, out TNum retValue, TypeCode typeCode = TypeCode.Empty)
        {
            retValue = default;
            var valueSize = ToRegisterSize<TInt>();
            // At least one register beyond the integer is required for the exponent. Any registers
            // after that one are ignored.
            if (registerValues.Length < valueSize + 1)
            {
                return false;
            }

            var valueRegisters = registerValues.Take(valueSize).ToArray();
            if (valueRegisters.SequenceEqual(InvalidRegisterValue.Take(valueSize)))
            {
                return false;
            }

            if (!base.TryParseValue(valueRegisters, out TInt value, TypeCode.Empty))
            {
                return false;
            }

            if (!base.TryParseValue(new[] { registerValues[valueSize] }, out short scaleFactor, TypeCode.Empty))
            {
                return false;
            }

            // Exponents outside -10 to 10 are treated as invalid rather than applied.
            if (scaleFactor is < -10 or > 10)
            {
                return false;
            }
            try
            {
                // The integer is widened to double, scaled by Math.Pow(10, scaleFactor) and
                // converted to TNum. Example: value 1234 with exponent -2 gives 12.34 as double,
                // or 12 when TNum is int, since Convert rounds to nearest. Overflow or a
                // non-convertible TNum throws, and that yields false.
                var retValueObject = Convert.ChangeType((double)Convert.ChangeType(value, typeof(double)) * Math.Pow(10.0, scaleFactor),
                    typeof(TNum));
                retValue = (TNum)retValueObject;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Builds an unsigned 32-bit decoder whose invalid marker is {0, 0, 32768} instead of the uint
    /// default {65535, 65535, 32768}.
    /// </summary>
    public static class Acc32ScaleFactorDecoder
    {
        public static IntScaleFactorDecoder<uint> CreateAcc32Decoder()
            => new IntScaleFactorDecoder<uint>(GetAcc32NotAccumulatedRegisterValue());
        

        private static ushort[] GetAcc32NotAccumulatedRegisterValue() => new ushort[] { 0, 0, 32768 };
    }
}
