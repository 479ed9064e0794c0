namespace Cyvibex.Controllers
{
    /// <summary>The About screen opened from the settings: the app's About text scene.</summary>
    public static class G4kAboutScene
    {
        public static void ShowAboutScene()
        {
            Scenes.HomeScene.HideScene(true);
            CyvibexController.LoadAbout();
        }
    }
}
