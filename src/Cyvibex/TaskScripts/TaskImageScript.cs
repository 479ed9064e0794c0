/*
 * Shows an image task: Start fetches the task and, when it has an image path, asks Storage for the
 * texture with TaskFonImageLoaded as the callback, then calls SetTask without waiting for that
 * callback. When the texture arrives it is drawn as a full-screen-width quad. Outside preview mode
 * the forward button is also given a circle timer, chosen from any saved result. SaveResult stores
 * a fresh result that carries only the task id.
 */
using UnityEngine;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Models.Tasks;
using Cyvibex;
using Cyvibex.IO;

namespace Cyvibex.TaskScripts
{
    public class TaskImageScript : TaskScript
    {
        TaskImage task;
        GameObject bgImageArea;
        SkeletAnimControl[] animCtrls;

        Rect rectHeaderArea;
        GameObject bgHeaderArea;

		// Use this for initialization
		void Start ()
		{
            // A null task ends setup here, so no image is requested and SetTask is not called.
            task = (TaskImage)InitCurrentTask();
            if (task == null) {
                return;
            }

            if (!string.IsNullOrEmpty(task.imagePath))
            {
                Storage.GetTexture(task.imagePath, TaskFonImageLoaded);
            }
            SetTask();
        }

        private void TaskFonImageLoaded(Texture2D texture)
        {

            // normolize size of image
            float coefW = 1.0f;
            float imageW = texture.width;
            // The scale keeps the aspect ratio at full screen width: a 540x300 texture on a
            // 1080-wide screen gives coefW 2 and a 1080x600 quad.
            coefW = CyvibexController.ScreenWidth / imageW;

            bgImageArea = TaskUtils.CreateSpriteQuad(texture, new Vector2(CyvibexController.ScreenWidth, texture.height * coefW));
            bgImageArea.transform.parent = this.transform;



            // This is null when nothing was saved yet, or when the stored result is not a
            // TaskImageResult, because "as" yields null instead of throwing.
            TaskImageResult result = LessonResult.GetTaskResult(task) as TaskImageResult;


            if (PreviewMode == false)
            {
                if (result != null)
                {
                    currStatus = result.status;
                    // A task already fully viewed gets a -1 timer with no end callback; any other
                    // status gets a 15 timer whose end calls SetViewed.
                    if (result.status == TaskResult.Status.FullyViewed)
                    {
                        frwButtonTScript.SetCircleTimer(-1, false, CyvibexController.ButtonTypes.NoIcon);
                    }
                    else
                    {
                        frwButtonTScript.SetCircleTimer(15, false, CyvibexController.ButtonTypes.NoIcon)
                            .OnEndTimer(() =>
                            {
                                SetViewed();
                            });
                    }
                }
                else
                {
                    // With no saved result the same 15 timer is used, so a first visit is marked
                    // viewed when it runs out.
                    frwButtonTScript.SetCircleTimer(15, false, CyvibexController.ButtonTypes.NoIcon)
                        .OnEndTimer(() =>
                        {
                            SetViewed();
                        });
                }
            }

        }





        // Update is called once per frame
        void Update ()
		{

            bool forceAllInteractions = false;
            bool checkSkip = true;
            base.InitBaseTaskUpdate(forceAllInteractions, checkSkip);

        }


        public override void SaveResult()
        {
            // Nothing is saved in preview mode or before _loaded is set.
            if (PreviewMode == true || _loaded == false) return;

            if (task == null)
            {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }


            TaskImageResult result = new TaskImageResult(task.taskId);
            SaveCurrentResult(result);
        }
    }
}
