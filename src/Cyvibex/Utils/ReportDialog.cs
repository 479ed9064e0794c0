/*
 * Shows a multiline text dialog for a report and sends text that is long and word-like enough as
 * feedback, tagged with the current lesson and task. CreateObj builds the dialog through the base
 * class and hooks the real OK and Cancel buttons to private handlers. The overridden Subscribe
 * methods only store the caller's callbacks, and those callbacks run after the send or hide.
 */
using UnityEngine;
using Cyvibex.Handlers;

namespace Cyvibex.Utils
{
    public class ReportDialog : InputDialog
    {
        string reportType = string.Empty;



        System.Action callbackOk;
        System.Action callbackCancel;

        /// <summary>
        /// Creates a GameObject holding a ReportDialog when the shared CustomDialog instance is
        /// null. The cast throws if the shared instance is some other dialog type.
        /// </summary>
        public static ReportDialog Instance
        {
            get
            {
                if (CustomDialog.instance == null)
                {
                    GameObject gbj = new GameObject("InputDialog");
                    CustomDialog.instance = gbj.AddComponent<ReportDialog>();
                }
                return (ReportDialog)CustomDialog.instance;
            }
        }

        public ReportDialog CreateObj(Transform parentTrf,
            Vector2 size,
            Vector3 lpos,
            string titleString = "",
            string buttonOkText = "",
            string buttonCancelText = "",
            string reportType = "")
        {
            // The base.Subscribe calls below bypass this class's overrides, so the private
            // handlers attach to the actual buttons.
            CustomDialog.instance = CreateObj(parentTrf, size, lpos, titleString, buttonOkText, buttonCancelText, false, 30, SunInputText.Flag.Multiline | SunInputText.Flag.Insert);
            isDestroyOnClean = true;
            this.reportType = reportType;
            base.SubscribeToOkButtonClick(OnInputDialogOkButtonClick);
            base.SubscribeToCancelButtonClick(OnInputDialogCancelButtonClick);
            return this;
        }

        /// <summary>
        /// Stores the callback rather than attaching it, so only the last one set is kept.
        /// </summary>
        public override void SubscribeToOkButtonClick(System.Action action)
        {
            callbackOk = action;
        }

        public override void SubscribeToCancelButtonClick(System.Action action)
        {
            callbackCancel = action;
        }

        void OnInputDialogOkButtonClick()
        {
            // Unity reports a destroyed component as null; the handler stops before touching Text
            // in that case.
            if (this == null) return;
            var words = Text.Split(TextUtils.spaceChar, TextUtils.spaceHair, TextUtils.spaceZeroWidth, TextUtils.spaceThin, TextUtils.spaceNewLine);
            string longestWord = TextUtils.GetLongestWordFromString(Text);
            int lessonNum = -1, taskId = -1;
            // Sends only text longer than 10 characters, with more than one word and no word of 20
            // or more characters; other text just closes the dialog. Lesson and task stay -1
            // outside a lesson.
            if (Text.Length > 10 && words.Length > 1 && longestWord.Length < 20)
            {
                if (CyvibexController._LessonScene != null)
                {
                    lessonNum = CyvibexController._LessonScene.lesson.number;
                    var taskScript = CyvibexController._LessonScene.GetCurrentTaskScript();
                    if (taskScript != null && taskScript.CurrentTask != null)
                    {
                        taskId = taskScript.CurrentTask.taskId;
                    }
                }
                Cyvibex.Handlers.Feedback.Instance.SendFeedback(reportType + "\n" + Text, lessonNum, taskId, string.Empty, taskId > 0);
            }

            callbackOk?.Invoke();

            // With a known task, the shared instance is destroyed at once; otherwise the dialog
            // hides over 0.3 s.
            if (taskId > 0) CustomDialog.DestroyInstance();
            else HideAndDestroy(0.3f);
        }

        private void OnInputDialogCancelButtonClick()
        {
            if (this == null) return;
            // Hides before running the caller's cancel callback.
            HideAndDestroy(0.3f);

            callbackCancel?.Invoke();
        }


    }
}
