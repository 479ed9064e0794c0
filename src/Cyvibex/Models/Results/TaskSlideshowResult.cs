/*
 * Slideshow task result that adds an isLastSlide flag, which is neither written to nor read from
 * JSON.
 */
using System;

namespace Cyvibex.Models.Results
{
    [Serializable]
    public class TaskSlideshowResult : TaskResult
    {
        public bool isLastSlide;

        public TaskSlideshowResult()
        {
        }

        public TaskSlideshowResult(int taskId_)
        {
            taskId = taskId_;
        }
    }
}
