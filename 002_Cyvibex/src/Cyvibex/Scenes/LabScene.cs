namespace Cyvibex.Scenes
{
    /// <summary>
    /// The lab system scene. Opened from the donate button it runs as the donation scene, and its
    /// answers are reported under that name.
    /// </summary>
    public class LabScene : SystemScene
    {
        public static bool DonationMode;

        protected override string sceneName()
        {
            return DonationMode ? "donation" : "lab";
        }
    }
}
