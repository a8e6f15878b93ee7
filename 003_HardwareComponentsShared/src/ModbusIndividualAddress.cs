/*
 * Wraps a Modbus slave address as a byte in the range 1 to 255 and rejects anything else at
 * construction. Implicit conversions let an int become an address, with the same range check, and
 * let an address be used where a byte is expected.
 */
using System;

namespace HardwareComponentsShared
{
    /// <summary>
    /// Individual Modbus Addresses are Bytes in the range of 1 to 255
    /// </summary>
    public class ModbusIndividualAddress
    {
        public static readonly byte Min = 1;
        public static readonly byte Max = 255;

        private byte _value;
        
        public byte Value => _value;

        public ModbusIndividualAddress(byte value)
        {
            // For the byte constructor only 0 can fail, since Max equals byte.MaxValue.
            if (value < Min || value > Max)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, $"value {value} is not in allowed range {Min} to {Max}");
            }

            _value = value;
        }

        public ModbusIndividualAddress(int value)
        {
            if (value < Min || value > Max)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, $"value {value} is not in allowed range {Min} to {Max}");
            }

            // The cast is lossless because the check above has limited value to 1..255.
            _value = (byte)value;
        }

        public static implicit operator byte(ModbusIndividualAddress addr)
        {
            return addr.Value;
        }

        public static implicit operator ModbusIndividualAddress(int rawValue)
        {
            return new ModbusIndividualAddress(rawValue);
        }

        public override string ToString()
        {
            return $"SlaveAddr: {Value}";
        }
    }
}
