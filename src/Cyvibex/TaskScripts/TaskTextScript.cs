/*
 * Shows a plain text task: an optional title and an optional body text are created as UI text and
 * stacked down from the top-left corner of the screen. Each block is placed at the current offset,
 * and its measured height plus padding moves the offset down. The script then marks itself loaded
 * and calls SetTask. OnVoiceoverFinished starts a 15-second timer on the forward button.
 */
using UnityEngine;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;


namespace Cyvibex.TaskScripts
{
    public class TaskTextScript : TaskScript
    {
        Transform taskImage;

        private TaskTextsMap task;
        private GameObject phrTextObj;

        private GameObject bgHeaderArea;
        private Rect rectHeaderArea;

        void Start()
        {
            task = (TaskTextsMap)InitCurrentTask();
            if (task == null) return;

            Vector3 pos;
            // Running offset from the top edge. With padding 10 and a 40-unit title, the body text
            // is placed 60 below the top.
            float heightSumm = CyvibexController.padding;
            if (!string.IsNullOrEmpty(task.title))
            {
                ISunText txtTitle = UTextCreate.CreateUiTextGO(gameObject, "Title", true);
                GameObject titleObj = txtTitle.gameObj;
                txtTitle.text = task.title;
                // The mesh is updated first so preferredHeight reflects the new text before it is
                // used for stacking.
                txtTitle.ForceMeshUpdate();

                pos = titleObj.transform.position;
                pos.x = -CyvibexController.ScreenWidth / 2f + CyvibexController.padding;
                pos.y = CyvibexController.ScreenHeight / 2f - heightSumm;
                titleObj.transform.position = pos;
                heightSumm += txtTitle.preferredHeight + CyvibexController.padding;
            }
            if (!string.IsNullOrEmpty(task.text))
            {
                ISunText txtPhr = UTextCreate.CreateUiTextGO(gameObject, "Text", true);
                GameObject txtObj = txtPhr.gameObj;
                txtPhr.text = task.text;
                txtPhr.ForceMeshUpdate();

                pos = txtObj.transform.position;
                pos.x = -CyvibexController.ScreenWidth / 2f + CyvibexController.padding;
                pos.y = CyvibexController.ScreenHeight / 2f - heightSumm;
                txtObj.transform.position = pos;
                heightSumm += txtPhr.preferredHeight + CyvibexController.padding;
            }
            // The loading process is stopped only outside preview mode.
            if (!PreviewMode)
            {
                StopLoadingProcess(false);
            }
            _loaded = true;
            SetTask();
        }

        public void OnVoiceoverFinished()
        {
            frwButtonTScript.SetCircleTimer(15, false, CyvibexController.ButtonTypes.NoIcon);
        }
    }
}
