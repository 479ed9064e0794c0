/*
 * Default view gets TaskColorizeImageScript and ByDots gets TaskDrawByDotsScript, each on its own
 * named object, which the base Init then parents.
 */
using Cyvibex.Models;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskColorizeImageBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			var task = (TaskColorizeImage)CurrentTask;

			if (task.view == TaskColorizeImage.View.Default)
			{
				taskObj = new GameObject("TaskColorizeImages");
				taskObj.AddComponent<TaskColorizeImageScript>();
			}
			else if (task.view == TaskColorizeImage.View.ByDots)
			{
				taskObj = new GameObject("TaskDrawByDots");
				taskObj.AddComponent<TaskDrawByDotsScript>();
			};

			// Any other view leaves taskObj unassigned here, so the base Init skips parenting when
			// it is null.
			base.Init();
		}
	}
}
