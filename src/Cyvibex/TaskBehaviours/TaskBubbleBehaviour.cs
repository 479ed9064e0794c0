/*
 * Builds a TaskBubble object carrying TaskBubbleScript, then lets the base Init parent it.
 */
using Cyvibex.Models;
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskBubbleBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			taskObj = new GameObject("TaskBubble", typeof(TaskBubbleScript));

			base.Init();
		}
	}
}
