/*
 * A task result with no fields of its own; it only sets the task id and relies on the base class
 * for everything else.
 */
using Cyvibex.Models.Results;

namespace Cyvibex.Models.Results
{
    #region TaskBubble Result
    public class TaskBubbleResult : TaskResult
    {
        public TaskBubbleResult()
        {

        }

        public TaskBubbleResult(int taskId_)
        {
            this.taskId = taskId_;
        }
    }
    #endregion
}
