namespace IPelviViaLoaderInterfaces
{
    /// <summary>
    /// KNX DPT 26 (scene information): bit 6 set marks the scene inactive; bits 0-5 are the scene
    /// number.
    /// </summary>
    public class DptSceneInfo : IIscKnxValue
    {
        public bool Inactive { get; }
        public byte SceneNumber { get; }

        public DptSceneInfo(bool inactive, byte sceneNumber)
        {
            Inactive = inactive;
            SceneNumber = sceneNumber;
        }

        public object GetKnxValue()
        {
            return (byte)((Inactive ? 0x40 : 0) | (SceneNumber & 0x3F));
        }
    }
}
