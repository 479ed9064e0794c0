using UnityEngine;

namespace Cyvibex.Utils
{
    public static class UserMessage
    {
        const float ShowSeconds = 2f;

        /// <summary>A short popup over parent with text; name names the popup (e.g. "errorName").</summary>
        public static void ShowMessage(Transform parent, string name, string text)
        {
            Dbg.Log("UserMessage " + name + ": " + text);
            DialogM.CreatePopup(parent, new Vector2(CyvibexController.ScreenWidth * .9f, 100), text, ShowSeconds, null);
        }
    }
}
