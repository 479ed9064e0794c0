using Cyvibex.Models.Tasks;

namespace Cyvibex.Models.TaskParts
{
    /// <summary>
    /// Base of the parts parsed from a task's JSON; task is the task that owns the part (null for
    /// parts parsed outside a lesson).
    /// </summary>
    public abstract class TaskPart
    {
        public Task task;
    }
}
