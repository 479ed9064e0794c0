/*
 * Builds a TaskTextMap object carrying TaskTextScript, then lets the base Init parent and centre
 * it.
 */
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskTextsMapBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			taskObj = new GameObject("TaskTextMap");
			taskObj.AddComponent<TaskTextScript>();

			taskObj.name = "TaskTextMap";

			base.Init();
		}
	}
}
