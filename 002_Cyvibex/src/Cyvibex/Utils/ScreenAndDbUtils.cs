namespace Cyvibex.Utils
{
    public static class ScreenAndDbUtils
    {
        /// <summary>"type|title" of the task with this id in the lesson; "|" when there is none.</summary>
        public static string GetTask_dbId_taskTypeAndTitle(int taskId, string locale, int lessonNumber)
        {
            var lesson = Lesson.GetLessonByNumber(lessonNumber);
            var task = lesson != null ? lesson.GetTaskById(taskId) : null;
            if (task == null)
            {
                Dbg.LogDebug("No task " + taskId + " in lesson " + lessonNumber + " (" + locale + ")");
                return "|";
            }
            return task.type + "|" + task.title;
        }
    }
}
