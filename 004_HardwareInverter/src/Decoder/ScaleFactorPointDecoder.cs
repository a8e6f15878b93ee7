/*
 * Decodes points that depend on a shared scale factor. Decoding the configured scale-factor point
 * stores its raw registers in this instance. Each later point is then decoded by appending those
 * registers to its own and passing the result to an IntScaleFactorDecoder chosen by data type. The
 * scale-factor point must therefore be decoded first. Until it has been, other points decode as
 * plain values through the base class.
 */
using HardwareInverter.DataTypes;
using HardwareInverter.Extensions;
using HardwareInverter.Interfaces;
using HardwareInverter.SunSpec.DataTypes;
using System;
using System.Linq;

namespace HardwareInverter.Decoder
{
    public class ScaleFactorPointDecoder : RegisterValueDecoder
    {
        private readonly SunSpecDataName _scaleFactorDataName;
        /// <summary>
        /// Set each time the scale-factor point parses successfully, replacing the earlier value.
        /// Every later point decoded by this instance uses it.
        /// </summary>
        private ushort[]? _scaleFactorRegister;
        private readonly Func<object, object>? _convertResultValueFunc;
        public ScaleFactorPointDecoder(SunSpecDataName scaleFactorDataName, ushort[]? invalidRegisterValue = null, Func<object,object>? convertResultValueFunc = null) 
            : base(invalidRegisterValue!)
        {
            _scaleFactorDataName = scaleFactorDataName;
            _convertResultValueFunc = convertResultValueFunc;
        }

        private static IRegisterValueDecoder CreateRegisterValueDecoder(TypeCode code)
        {
            IRegisterValueDecoder valueDecoder = code switch
            {
                (TypeCode.Int16) => new IntScaleFactorDecoder<short>(),
                (TypeCode.UInt16) => new IntScaleFactorDecoder<ushort>(),
                (TypeCode.Int32) => new IntScaleFactorDecoder<int>(),
                (TypeCode.UInt32) => new IntScaleFactorDecoder<uint>(),
                _ => new IntScaleFactorDecoder<ushort>()
            };
            return valueDecoder;
        }

        public override bool TryParseValue<T>(ushort[]? registerValues, out T? retValue, RegisterConfig pointConfig) where T : default
        {
            retValue = default;
            if (registerValues == null)
            {
                return true;
            }

            try
            {
                if (pointConfig.DataName == _scaleFactorDataName)
                {
                    // The scale factor itself is decoded as a 16-bit signed value, whatever T is.
                    if (!base.TryParseValue(registerValues, out short tempRetValue, pointConfig))
                        return false;
                    _scaleFactorRegister = registerValues;

                    var config = pointConfig.DataType.ToTypeCode();
                    if (config != TypeCode.Int16 && typeof(T) != typeof(short))
                    {
                        return false;
                    }

                    retValue = (T)(object)tempRetValue;
                    return true;
                }

                if (_scaleFactorRegister == null)
                {
                    // Before any scale factor is known, the point's configured type is decoded as
                    // a plain value.
                    return base.TryParseValue<T>(registerValues, out retValue, pointConfig.DataType.ToTypeCode());
                }

                var code = pointConfig.DataType.ToTypeCode();
                // The config's type is used, or T's type when the config has none. Any type other
                // than the four listed uses the ushort decoder.
                var decoder = CreateRegisterValueDecoder(code == TypeCode.Empty ? Type.GetTypeCode(typeof(T)) : code);
                if (decoder != null)
                {
                    // Value registers [a, b] and scale registers [s] become [a, b, s], so the
                    // value comes first and the scale factor last.
                    var newRegister = registerValues.Concat(_scaleFactorRegister).ToArray();
                    if (!decoder.TryParseValue(newRegister, out retValue, pointConfig))
                    {
                        return false;
                    }
                    if (_convertResultValueFunc != null)
                    {
                        retValue = (T?) _convertResultValueFunc(retValue!);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Parse scale factor data failed exception: ", ex);
                return false;
            }

            return true;
        }
    }
}
