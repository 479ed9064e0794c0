namespace Cyvibex.Controllers
{
    public static class LessonController
    {
        /// <summary>Opens the lesson with this number in the lesson scene.</summary>
        public static void OpenLessonByNumber(int lessonNumber)
        {
            CyvibexController.LoadLesson(lessonNumber);
        }
    }
}
