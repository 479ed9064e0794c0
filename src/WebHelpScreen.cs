/*
 * Shows a web page in a modal panel. CreateInstance builds a panel under oObjects, attaches this
 * component and calls InitScreen, which adds a tinted frame, an OK button and a web view. The
 * button stays disabled until the web view reports it has loaded. Pressing it then destroys the
 * panel and everything under it.
 */
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;

/// <summary>
/// Web help screen.
/// </summary>
public class WebHelpScreen : CyvibexController
{
    private static WebHelpScreen instance;

    public static WebHelpScreen CreateInstance(string url)
    {
        Vector2 webHelpViewSize = new Vector2(ScreenWidth - padding * 1.6f, ScreenHeight - padding * 1.6f);
        // Each call replaces the static reference without destroying an earlier panel. The panel
        // is 1.6 paddings smaller than the screen in each dimension.
        instance = TaskUtils.CreateCustomPanel(oObjects.transform, new Vector3(0, 0, settingsScenePosZ), webHelpViewSize, "panelCircle").gameObject.AddComponent<WebHelpScreen>();
        instance.InitScreen(url);
        return instance;
    }
    
    /// <summary>
    /// Gets a value indicating whether this <see cref="WebHelpScreen"/> is instance.
    /// </summary>
    public static bool IsInstance
    {
        get
        {
            // Unity's overloaded null check makes this false once the panel has been destroyed,
            // even though the static field still holds the reference.
            return (instance != null && instance.gameObject != null);
        }
    }
    
    /// <summary>
    /// Inits the screen.
    /// </summary>
    private void InitScreen(string url)
    {
        Vector2 naviPanelSize = new Vector2(ScreenWidth + padding * 0.3f, ScreenHeight);
        var webHelpObj = SunSprite.CreateSpriteFromCollection("WebHelpObj", transform, naviPanelSize, "FrameCollection", "primitiv_9s", true);
        webHelpObj.Color = ColorUtils.HexToColor("#FFE9BD");
        webHelpObj.transform.localPosition = new Vector3(0, 0, naviBarPosZ - padding * 0.5f);
        Vector2 okButtonSize = new Vector2(200, 64);

        var okButtonScrt = ButtonS_UI.CreateButtonS(webHelpObj.transform, new Vector3(0, -ScreenHeight / 2f + padding + okButtonSize.y / 2f, -padding / 10f), ButtonTypes.NoIcon, okButtonSize, ButtonColors.Blue, Localization.Translate("OK"));         
        // Disabled so the panel cannot be closed before the page finishes loading; the loaded
        // callback below enables it.
        okButtonScrt.EnableButtonUI(false);
        okButtonScrt.SubscribeOnButtonClick(idx => { Destroy(gameObject); });
        Vector4 webViewPadding = new Vector4(0, 0, 0, 0.1f);
        var webViewScreen = WebViewScreen.CreateInstance("XmasStar", url, webHelpObj.transform, webViewPadding, true, false);
        webViewScreen.SubscribeOnResponse(response => { Dbg.Log("Response: " + response, Color.cyan); });
        webViewScreen.SubscribeOnLoaded(s => okButtonScrt.EnableButtonUI(true));

    }
}
