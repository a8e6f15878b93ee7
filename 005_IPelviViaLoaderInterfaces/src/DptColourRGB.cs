namespace IPelviViaLoaderInterfaces
{
    /// <summary>
    /// KNX DPT 232.600 (RGB colour), sent as one number: red in bits 16-23, green in 8-15, blue
    /// in 0-7.
    /// </summary>
    public class DptColourRGB : IIscKnxValue
    {
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        public DptColourRGB(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public object GetKnxValue()
        {
            return (uint)((Red << 16) | (Green << 8) | Blue);
        }
    }
}
