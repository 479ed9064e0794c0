/*
 * Builds a TaskVideo object carrying TaskVideoScript, then lets the base Init parent and centre
 * it.
 */
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskVideoBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			taskObj = new GameObject("TaskVideo");
			taskObj.AddComponent<TaskVideoScript>();

			taskObj.name = "TaskVideo";

			base.Init();
		}
	}
}
