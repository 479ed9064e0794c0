using UnityEngine;
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts {
    /// <summary>
    /// Screen of a task that failed to parse or whose type has no screen: the error title and
    /// description are shown in the work area and the child can go on to the next task. Nothing is
    /// there to answer, so no result is saved.
    /// </summary>
    public class TaskErrorScript : TaskScript {
        Task task;

        void Start() {
            task = InitCurrentTask();
            if (task == null)
                return;
            Dbg.LogWarning("TaskError: task " + task.taskId + " of type '" + task.type + "' cannot be shown");
            LoadTaskAreas(SetAreas);
        }

        void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider) {
            TaskError error = task as TaskError;
            string title = error != null ? error.title : "Task “" + task.type + "” cannot be displayed";
            string description = error != null ? error.description : string.Empty;

            // The title takes the top fifth of the work area, the description the rest.
            Vector2 area = (Vector2)oWorkArea.GetComponent<BoxCollider>().size - 2 * padding * Vector2.one;
            ISunText titleText = UTextCreate.CreateUiTextGO(oWorkArea, "errorTitle", true);
            titleText.Init(new Vector2(area.x, area.y * 0.2f), 20, 42, ColorUtils.cyvibexColors[CyvibexColors.Red], title ?? string.Empty);
            titleText.transf.localPosition = new Vector3(0, area.y * 0.4f, -1);
            ISunText descrText = UTextCreate.CreateUiTextGO(oWorkArea, "errorDescription", true);
            descrText.Init(new Vector2(area.x, area.y * 0.8f), 12, 30, ColorUtils.cyvibexColors[CyvibexColors.TextDefault], description ?? string.Empty, TextAnchor.UpperLeft);
            descrText.transf.localPosition = new Vector3(0, -area.y * 0.1f, -1);

            SetViewed();
            SetTask();
        }
    }
}
