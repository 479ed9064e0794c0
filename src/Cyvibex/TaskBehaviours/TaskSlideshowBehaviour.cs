/*
 * Builds a TaskSlideshow object carrying TaskSlideshowScript, then lets the base Init parent it.
 */
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskSlideshowBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			taskObj = new GameObject("TaskSlideshow");
			taskObj.AddComponent<TaskSlideshowScript>();

			base.Init ();
		}
	}
}
