/*
 * Carries a slot and whether its invalid-current error is active; the gateway accepts only slots 1
 * to 5.
 */
namespace ErrorHandler.Events
{
    public class LoadManagementInvalidCurrentEventArgs : EventArgs
    {
        public LoadManagementInvalidCurrentEventArgs(uint slot, bool isInvalidCurrentErrorActive)
        {
            Slot = slot;
            IsInvalidCurrentErrorActive = isInvalidCurrentErrorActive;
        }

        public uint Slot { get; }
        public bool IsInvalidCurrentErrorActive { get; }
    }
}
