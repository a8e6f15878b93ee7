using System.Collections.Generic;

namespace HardwareComponentsShared.Decoders
{
    /// <summary>
    /// Turns register words into byte arrays laid out for BitConverter.
    /// </summary>
    public static class DecoderHelper
    {
        /// <summary>
        /// Convert the 16bit values into a 8bit byte array.
        /// The reverse order in which the bytes are read is necessary,
        /// because they will be re-converted with the BitConverter,
        /// which itself expects the raw data to be Little-Endian.
        /// </summary>
        /// <param name="input">An array of ushort, each representing a 16bit value (= register value)</param>
        /// <returns>Byte array representing the internal data</returns>
        public static byte[] ToByteArray(IList<ushort> input)
        {
            var inputLength = input.Count;
            // Two bytes per register; an empty input gives an empty array.
            var result = new byte[input.Count * 2];
            for (var i = 0; i < inputLength; i++)
            {
                // Example: 0x1234, 0x5678 becomes bytes 78 56 34 12, which reads as 0x12345678 on
                // little-endian hosts.
                var index = inputLength - 1 - i;
                result[i * 2 + 1] = (byte)((input[index] & 0xFF00) >> 8);
                result[i * 2] = (byte)(input[index] & 0x00FF);
            }

            return result;
        }
    }
}
