/*
 * Converts between RegisterDataType and System.TypeCode. FromTypeCode decides by its typeCode
 * argument alone and ignores the value it extends. TypeCodes without a match, such as Byte or
 * Boolean, become None. ToTypeCode sends any value without its own arm, including Block, to
 * Object. As a result, Block, None and the listed numeric and string kinds survive a round trip.
 */
using System;
using HardwareInverter.DataTypes;

namespace HardwareInverter.Extensions
{
    /// <summary>
    /// Example: FromTypeCode with TypeCode.Single gives Float32, and Float32.ToTypeCode() gives
    /// Single back.
    /// </summary>
    public static class RegisterDataTypeExtensions
    {
        /// <summary>
        /// Register data type from code.
        /// </summary>
        public static RegisterDataType FromTypeCode(this RegisterDataType @this, TypeCode typeCode) => typeCode switch
        {
            TypeCode.UInt16 => RegisterDataType.Uint16,
            TypeCode.UInt32 => RegisterDataType.Uint32,
            TypeCode.Int16 => RegisterDataType.Int16,
            TypeCode.Int32 => RegisterDataType.Int32,
            TypeCode.Double => RegisterDataType.Double,
            TypeCode.Single => RegisterDataType.Float32,
            TypeCode.String => RegisterDataType.String,
            TypeCode.Object => RegisterDataType.Block,
            _ => RegisterDataType.None
        };

        /// <summary>
        /// Register data type to typecode.
        /// </summary>
        public static TypeCode ToTypeCode(this RegisterDataType @this) => @this switch
        {
            RegisterDataType.None => TypeCode.Empty,
            RegisterDataType.Int16 => TypeCode.Int16,
            RegisterDataType.Int32 => TypeCode.Int32,
            RegisterDataType.Uint16 => TypeCode.UInt16,
            RegisterDataType.Uint32 => TypeCode.UInt32,
            RegisterDataType.Float32 => TypeCode.Single,
            RegisterDataType.Double => TypeCode.Double,
            RegisterDataType.String => TypeCode.String,
            _ => TypeCode.Object
        };
    }
}
