/*
 * Texts map task result with no fields beyond the base, only a constructor taking the task id.
 */
using System;

namespace Cyvibex.Models.Results
{
    [Serializable]
    public class TaskTextsMapResult : TaskResult
    {
        public TaskTextsMapResult()
        {
        }

        public TaskTextsMapResult(int taskId_)
        {
            taskId = taskId_;
        }
    }
}
