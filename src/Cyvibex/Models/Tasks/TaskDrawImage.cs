using UnityEngine;
using SimpleJSON;

namespace Cyvibex.Models.Tasks
{
    /// <summary>
    /// Task subclass that declares no members; all its behaviour comes from Task.
    /// </summary>
    public class TaskDrawImage : Task
    {   
    }
}
