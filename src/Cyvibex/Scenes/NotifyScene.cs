namespace Cyvibex.Scenes
{
    /// <summary>
    /// The system scene that offers reminders: it asks for the notification permission and reports
    /// the answer, so Main schedules the reminders (or suggests the settings) and the scene closes.
    /// </summary>
    public class NotifyScene : SystemScene
    {
        protected override string sceneName()
        {
            return "notify";
        }

        protected override void OnStart()
        {
            CyvibexController.mainScript.RequestNotificationInitAndPermission((bool granted) =>
            {
                CloseScene(granted, granted ? "allowed" : "denied");
            });
        }
    }
}
