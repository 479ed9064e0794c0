using Cyvibex.Handlers;
using Cyvibex.Models.TaskParts;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.Scenes
{
    /// <summary>
    /// The lab system scene. Opened from the donate button it runs as the donation scene, and its
    /// answers are reported under that name. The bubble shows the title and subtitle; the help
    /// button reports that the user will help and the close button that he went back, and both
    /// leave the scene.
    /// </summary>
    public class LabScene : SystemScene
    {
        public static bool DonationMode;

        private string titleTxt;
        private string subtitleTxt;
        private string helpTxt;

        private ButtonS_UI btn_back_script;
        private ButtonS_UI btn_help_script;

        protected override string sceneName()
        {
            return DonationMode ? "donation" : "lab";
        }

        protected override void SetBubbles(Task.Area areaData, int i)
        {
            titleBubbleObj = areaData.oArea;
        }

        protected override void SetText(storyImage storyImg)
        {
            if (storyImg.key == keyTitle) titleTxt = storyImg.textContent;
            else if (storyImg.key == keySubtitle) subtitleTxt = storyImg.textContent;
            else if (storyImg.key == "HELP") helpTxt = storyImg.textContent;
        }

        protected override void InitScene()
        {
            titleBubbleObj.GetComponentInChildren<BubbleUI_Script>().BubbleAllUpdate(titleTxt + "[" + subtitleTxt + "]", "");

            btn_back_script = ButtonS_UI.CreateButtonS(transform,
                new Vector3(ScreenWidth / 2 - padding * 7.0f / 3.0f, ScreenHeight / 2 - padding * 7.0f / 3.0f, -50),
                ButtonTypes.Close, ButtonColors.Yellow);

            if (!string.IsNullOrEmpty(helpTxt))
            {
                btn_help_script = ButtonS_UI.CreateButtonS(transform, new Vector3(0, -ScreenHeight / 4, -10),
                    ButtonTypes.NoIcon, new Vector2(300, 64), ButtonColors.Blue, helpTxt);
            }

            _loaded = true;
        }

        void LateUpdate()
        {
            if (!_loaded)
            {
                return;
            }

            if (btn_back_script.IsUpCheckOnce)
            {
                CloseScene(false, "back");
            }
            else if (btn_help_script != null && btn_help_script.IsUpCheckOnce)
            {
                CloseScene(true);
            }
        }
    }
}
