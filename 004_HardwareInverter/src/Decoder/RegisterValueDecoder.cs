/*
 * Decodes arrays of 16-bit registers into numbers or ASCII strings. The target type is taken from
 * an explicit TypeCode, or from T when the code is Empty. A configured sentinel array marks "no
 * value". An optional function can transform each decoded result before it is returned. The static
 * size helpers give the register count each numeric type needs, and decoding rejects arrays of any
 * other length.
 */
using HardwareComponentsShared.Decoders;
using HardwareInverter.DataTypes;
using HardwareInverter.Extensions;
using HardwareInverter.Interfaces;
using log4net;
using System;
using System.Linq;
using System.Text;

namespace HardwareInverter.Decoder
{
    public class RegisterValueDecoder : IRegisterValueDecoder
    {
        protected ILog Logger { get; }
        private readonly Func<object, object>? _convertResultValueFunc;
        /// <summary>
        /// When given, convertResultValueFunc runs on every successful result, and what it returns
        /// must be castable to T.
        /// </summary>
        public RegisterValueDecoder(ushort[] invalidRegisterValue = null, ILog? logger = null, Func<object, object>? convertResultValueFunc = null)
        {
            InvalidRegisterValue = invalidRegisterValue;
            Logger = logger ?? LogManager.GetLogger(GetType().FullName!);
            _convertResultValueFunc = convertResultValueFunc;
        }

        public ushort[]? InvalidRegisterValue { get; init; }

        public virtual bool TryParseValue<T>(ushort[]? registerValues, out T? retValue, TypeCode typeCode = TypeCode.Empty)
        {
            retValue = default;
            if (registerValues == null)
            {
                Logger.Error($"Register array {nameof(registerValues)} is null.");
                return false;
            }

            try
            {
                // The sentinel only matches when the whole array is equal element by element, so
                // the length must match too.
                if (InvalidRegisterValue != null && registerValues.SequenceEqual(InvalidRegisterValue))
                {
                    return false;
                }

                // The TypeCode chooses the decoder independently of T, and the cast below then
                // unboxes the result. For example, UInt16 data read as int throws
                // InvalidCastException, which is caught and gives false.
                var decodeResult = typeCode == TypeCode.Empty ?
                    Decode<T>(registerValues) : Decode<T>(registerValues, typeCode);


                if (decodeResult != null)
                {
                    retValue = (T?)decodeResult;
                    if (_convertResultValueFunc != null)
                    {
                        // The conversion runs after decoding, so it sees the typed value, not the
                        // raw registers.
                        retValue = (T?)_convertResultValueFunc(retValue!);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Decode value type {typeof(T)} failed: ", ex);
            }
            return false;
        }

        public virtual bool TryParseValue<T>(ushort[]? registerValues, out T? retValue, RegisterConfig pointConfig)
        {
            // A null config decodes by T alone.
            var typeCode = pointConfig == null ? TypeCode.Empty : pointConfig.DataType.ToTypeCode();

            return TryParseValue(registerValues, out retValue, typeCode);
        }

        public static int ToRegisterSize<T>() where T : struct
        {
            return ToRegisterSize(Type.GetTypeCode(typeof(T)));
        }

        public static int ToRegisterSize(Type type)
        {
            return ToRegisterSize(Type.GetTypeCode(type));
        }

        /// <summary>
        /// One register holds 16 bits, so a 4-byte type needs 2 registers. Any type not listed
        /// gives 0, and 0 turns off the size check.
        /// </summary>
        public static int ToRegisterSize(TypeCode typeCode)
        {
            return typeCode switch
            {
                TypeCode.Int16 => 1,
                TypeCode.UInt16 => 1,
                TypeCode.Int32 => 2,
                TypeCode.UInt32 => 2,
                TypeCode.Int64 => 4,
                TypeCode.UInt64 => 4,
                TypeCode.Single => 2,
                TypeCode.Double => 4,
                _ => 0
            };
        }

        private static void CheckRegisterSize<T>(ushort[] registerValues) where T : struct
        {
            int registerSize = ToRegisterSize<T>();
            // A uint given 1 or 3 registers throws here. The exception reaches TryParseValue,
            // which logs it and returns false.
            if (registerSize > 0 && registerSize != registerValues.Length)
            {
                throw new InvalidOperationException($"Register size {registerValues.Length} not supported for type {typeof(T)}");
            }
        }

        private static object? CheckSizeAndDecode<T>(ushort[] registerValues, Func<byte[], int, T> toNumber) where T : struct
        {
            CheckRegisterSize<T>(registerValues);

            var data = DecoderHelper.ToByteArray(registerValues);
            return toNumber(data, 0);
        }

        private object? Decode<T>(ushort[] registerValues)
        {
            return Decode<T>(registerValues, Type.GetTypeCode(typeof(T)));
        }

        private object? Decode<T>(ushort[] registerValues, TypeCode typeCode)
        {
            // A TypeCode with no case here gives null, and TryParseValue then returns false
            // without logging.
            return typeCode switch
            {
                TypeCode.UInt16 => CheckSizeAndDecode(registerValues, BitConverter.ToUInt16),
                TypeCode.UInt32 => CheckSizeAndDecode(registerValues, BitConverter.ToUInt32),
                TypeCode.UInt64 => CheckSizeAndDecode(registerValues, BitConverter.ToUInt64),
                TypeCode.Int16 => CheckSizeAndDecode(registerValues, BitConverter.ToInt16),
                TypeCode.Int32 => CheckSizeAndDecode(registerValues, BitConverter.ToInt32),
                TypeCode.Int64 => CheckSizeAndDecode(registerValues, BitConverter.ToInt64),
                TypeCode.Double => CheckSizeAndDecode(registerValues, BitConverter.ToDouble),
                TypeCode.Single => CheckSizeAndDecode(registerValues, BitConverter.ToSingle),
                TypeCode.String => Decode(registerValues),
                TypeCode.Object when typeof(T) == typeof(Half) => CheckSizeAndDecode(registerValues, BitConverter.ToHalf), // Half not supported by Type.GetTypeCode()
                _ => null
            };
        }

        private string Decode(ushort[] registerValues)
        {
            // The byte order of the whole array is reversed before ASCII decoding, and the text is
            // cut at the first NUL character.
            var bytes = DecoderHelper.ToByteArray(registerValues).Reverse().ToArray();
            var value = Encoding.ASCII.GetString(bytes);
            var v = value.IndexOf('\0');
            if (v >= 0)
            {
                value = value.Remove(v);
            }
            return value;
        }
    }
}
