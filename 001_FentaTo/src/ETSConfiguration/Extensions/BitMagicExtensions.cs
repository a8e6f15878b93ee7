namespace FentaTo.ETSConfiguration.Extensions
{
    using System;
    using System.CodeDom.Compiler;
    using System.Linq;

    [GeneratedCode("AppGenerator.GetETSConfiguration", "1.0")]
    public static class BitMagicExtensions
    {
        public static uint ReverseBits(this uint value)
        {
            return BitConverter.ToUInt32(BitConverter.GetBytes(value).Reverse().Select(v => v.ReverseBits()).ToArray());
        }

        public static byte ReverseBits(this byte value)
        {
            return (byte) ((value * 0x0000000202020202ul & 0x0000010884422010ul) % 0x3FF);
        }
    }
}
