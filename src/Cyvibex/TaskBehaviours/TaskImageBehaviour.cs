/*
 * Builds a TaskImage object carrying TaskImageScript, then lets the base Init parent and centre
 * it.
 */
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskImageBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			taskObj = new GameObject("TaskImage");
			taskObj.AddComponent<TaskImageScript>();
			base.Init();
		}
	}
}
