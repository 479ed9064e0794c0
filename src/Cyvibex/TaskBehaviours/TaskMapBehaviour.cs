/*
 * Builds a TaskMap object carrying TaskMapScript, then lets the base Init parent and centre it.
 */
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskMapBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			var name = "TaskMap";
			taskObj = new GameObject(name);
			taskObj.AddComponent<TaskMapScript>();

			taskObj.name = name;

			base.Init();
		}


	}
}
