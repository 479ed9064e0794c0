/*
 * Runs a speech-bubble task: it stops with a warning when the task has no text, and when an image
 * path is set it requests the texture. When the texture arrives, the task areas are loaded, and
 * their callback calls SetTask. Saving, skipped in preview mode, stores a TaskBubbleResult built
 * from only the task id.
 */
using UnityEngine;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Common;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.Utils;
using Cyvibex.IO;

namespace Cyvibex.TaskScripts {
    public class TaskBubbleScript : TaskScript {
        TaskBubble task;
        Rect rectBubbleArea;
        Rect rectImageArea;
        GameObject bgImageArea;

        float json_tail_posX_InPercent = 0f;

        void Start() {
            task = (TaskBubble)InitCurrentTask();
            if (task == null)
                return;
            // text load test
            if (string.IsNullOrEmpty(task.text)) {
                Debug.LogWarning("No text text!");
                return;
            }

            if (!string.IsNullOrEmpty(task.imagePath))
                Storage.GetTexture(task.imagePath, ImageTextureLoaded);
        }

        /// <summary>
        /// The loaded texture is not passed on; its arrival only starts area loading.
        /// </summary>
        void ImageTextureLoaded(Texture2D texture) {
            LoadTaskAreas(new TaskScript.TaskAreas(SetAreas));
        }

        void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider) {
            SetTask();
        }

        public override void SaveResult() {
            if (PreviewMode)
                return;

           TaskBubbleResult result = new TaskBubbleResult(task.taskId);
            SaveCurrentResult(result);
        }
    }
}
