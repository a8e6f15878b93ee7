namespace IPelviViaLoaderInterfaces
{
    /// <summary>
    /// KNX DPT 3 (3-bit controlled, dimming and blinds): bit 3 is the direction, bits 0-2 the step
    /// code (0 = stop).
    /// </summary>
    public class DptControlDimmingBlinds : IIscKnxValue
    {
        public bool Control { get; }
        public byte StepCode { get; }

        public DptControlDimmingBlinds(bool control, byte stepCode)
        {
            Control = control;
            StepCode = stepCode;
        }

        public object GetKnxValue()
        {
            return (byte)((Control ? 8 : 0) | (StepCode & 7));
        }
    }
}
