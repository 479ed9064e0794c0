/*
 * On Start, casts the initialised current task to TaskDummy and only logs a warning; it builds no
 * task content of its own.
 */
using UnityEngine;
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.TaskScripts {
    public class TaskDummyScript : TaskScript
    {
        void Start()
        {
            TaskDummy task = (TaskDummy)InitCurrentTask();
            string info = "TaskDummy: Not set 'task_type' in additional Json on backend or the specified task_type has not yet been created";
            Dbg.LogWarning(info);
        }
    }
}
