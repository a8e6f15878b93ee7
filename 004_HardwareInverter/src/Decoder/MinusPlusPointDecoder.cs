/*
 * Combines two points, decoded in separate calls, into their difference: plus minus minus. Each
 * call parses one point through the base decoder. The point is stored as the minus side when its
 * DataName matches the configured name, and as the plus side otherwise. Until both sides are held,
 * each call returns its single value. The call that completes the pair returns the difference,
 * runs the optional conversion and clears both sides. State therefore carries across calls on one
 * instance.
 */
using System;
using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.Decoder
{
    public class MinusPlusPointDecoder : RegisterValueDecoder
    {
        public MinusPlusPointDecoder(SunSpecDataName minusRegisterDataName, 
            ushort[] invalidRegisterValue = null,
            Func<object, object> convertResultValueFunc = null)
            : base(invalidRegisterValue)
        {
            _minusRegisterDataName = minusRegisterDataName;
            _convertResultValueFunc = convertResultValueFunc;
        }

        public override bool TryParseValue<T>(ushort[] registerValues, out T retValue, RegisterConfig pointConfig)
        {
            retValue = default;
            if (registerValues == null)
            {
                return false;
            }
            try
            {
                if (!base.TryParseValue(registerValues, out object value, pointConfig))
                {
                    return false;
                }

                // Conversion to T happens before storing, so an unconvertible value fails here and
                // leaves both stored sides unchanged.
                retValue = (T)Convert.ChangeType(value, typeof(T));
                // Two calls for the same side in a row overwrite that side instead of completing
                // the pair.
                if (pointConfig.DataName == _minusRegisterDataName)
                {
                    _minus = value;
                }
                else
                {
                    _plus = value;
                }

                // A lone value is returned converted to T but without the conversion function.
                if (_plus == null || _minus == null)
                {
                    return true;
                }

                // Example: plus 10 and minus 3 give 7, converted to T, and the conversion function
                // is applied to that result.
                var retValueObject = Convert.ChangeType(
                    (double)Convert.ChangeType(_plus, typeof(double)) - (double)Convert.ChangeType(_minus, typeof(double)),
                    typeof(T));

                retValue = (T)retValueObject;
                _plus = null;
                _minus = null;
                if (_convertResultValueFunc != null)
                {
                    retValue = (T)_convertResultValueFunc(retValue);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Parse Minus/Plus data failed exception: ", ex);
                return false;
            }

            return true;
        }

        private readonly SunSpecDataName _minusRegisterDataName;
        private object _minus;
        private object _plus;
        private readonly Func<object, object> _convertResultValueFunc;
    }
}
