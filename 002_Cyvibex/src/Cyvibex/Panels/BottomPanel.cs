using Cyvibex.Handlers;
using Cyvibex.L10n;
using UnityEngine;

namespace Cyvibex.Panels
{
    /// <summary>
    /// The bar at the bottom of the screen with an OK and a Cancel button. It is made on first use;
    /// screens re-caption the buttons, subscribe to them and switch them on and off, and ResetStack
    /// gives them back their default state.
    /// </summary>
    public class BottomPanel : CyvibexController
    {
        static BottomPanel instance;
        ButtonS_UI buttonOK, buttonCancel;

        public static ButtonS_UI ButtonOK => Instance.buttonOK;

        public static ButtonS_UI ButtonCancel => Instance.buttonCancel;

        static BottomPanel Instance
        {
            get
            {
                if (instance == null)
                {
                    var go = new GameObject("BottomPanel");
                    go.transform.SetParent(objectsTrf, false);
                    // The bar's centre sits one navigation-bar height above the screen's bottom edge.
                    go.transform.localPosition = new Vector3(0, -ScreenHeight / 2 + GetNaviBarHeight() / 2, -20);
                    instance = go.AddComponent<BottomPanel>();
                    instance.Create();
                }
                return instance;
            }
        }

        void Create()
        {
            Vector2 size = new Vector2(ScreenWidth / 2 - padding * 2, GetNaviBarHeight() * 0.8f);
            buttonCancel = ButtonS_UI.CreateButtonS(transform, new Vector3(-ScreenWidth / 4, 0, 0), ButtonTypes.NoIcon, size, ButtonColors.Red);
            buttonOK = ButtonS_UI.CreateButtonS(transform, new Vector3(ScreenWidth / 4, 0, 0), ButtonTypes.NoIcon, size, ButtonColors.Blue);
            SetDefaults();
        }

        void SetDefaults()
        {
            buttonOK.ButtonCaptionText = Localization.Translate("OK");
            buttonCancel.ButtonCaptionText = Localization.Translate("Cancel");
            buttonOK.SubscribeOnButtonClick((int id) => { });
            buttonCancel.SubscribeOnButtonClick((int id) => { });
            buttonOK.EnableButtonUI(true);
            buttonCancel.EnableButtonUI(true);
        }

        /// <summary>Drops what the screens set on the buttons: default captions, no handlers, both enabled.</summary>
        public static void ResetStack()
        {
            if (instance != null) instance.SetDefaults();
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}
