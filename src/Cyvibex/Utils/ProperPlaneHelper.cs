using Cyvibex.L10n;

namespace Cyvibex.Utils
{
    /// <summary>Short messages on the app's dialog plane.</summary>
    public static class ProperPlaneHelper
    {
        /// <summary>A warning dialog with the message and a single OK button.</summary>
        public static void ShowWarningMsg(string message)
        {
            DialogM.Show("warning", string.Empty, message, new string[] { Localization.Translate("OK") });
        }
    }
}
