namespace IPelviViaLoaderInterfaces
{
    /// <summary>
    /// KNX DPT 2 (1-bit controlled): bit 1 is the control bit, bit 0 the value.
    /// </summary>
    public class DptControl : IIscKnxValue
    {
        public bool Control { get; }
        public bool Value { get; }

        public DptControl(bool control, bool value)
        {
            Control = control;
            Value = value;
        }

        public object GetKnxValue()
        {
            return (byte)((Control ? 2 : 0) | (Value ? 1 : 0));
        }
    }
}
