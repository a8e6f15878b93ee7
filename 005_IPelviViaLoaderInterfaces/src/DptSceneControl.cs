namespace IPelviViaLoaderInterfaces
{
    /// <summary>
    /// KNX DPT 18 (scene control): bit 7 set learns the scene, clear activates it; bits 0-5 are the
    /// scene number.
    /// </summary>
    public class DptSceneControl : IIscKnxValue
    {
        public bool Learn { get; }
        public byte SceneNumber { get; }

        public DptSceneControl(bool learn, byte sceneNumber)
        {
            Learn = learn;
            SceneNumber = sceneNumber;
        }

        public object GetKnxValue()
        {
            return (byte)((Learn ? 0x80 : 0) | (SceneNumber & 0x3F));
        }
    }
}
