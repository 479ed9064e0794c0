/*
 * Task script that adds nothing to TaskScript, so the base supplies all behaviour.
 */
using UnityEngine;
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.TaskScripts
{
    public class TaskPartScript : TaskScript
    {
    }
}
