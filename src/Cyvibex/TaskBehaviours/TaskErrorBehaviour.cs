/*
 * Creates a TaskError child in Unity's Start rather than Init and parents it without resetting its
 * position.
 */
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskErrorBehaviour : TaskBehaviour
	{		
		void Start ()
		{
			taskObj = new GameObject("TaskError");
			taskObj.AddComponent<TaskErrorScript>();

			taskObj.transform.SetParent (transform);
		}
	}
}
