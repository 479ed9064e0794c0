/*
 * Builds a TaskMiniGame object carrying TaskMiniGameScript, then lets the base Init parent and
 * centre it.
 */
using Cyvibex.Models;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;

using UnityEngine;
namespace Cyvibex.TaskBehaviours
{
	public class TaskMiniGameBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			taskObj = new GameObject("TaskMiniGame");
			taskObj.AddComponent<TaskMiniGameScript>();

			taskObj.name = "TaskMiniGame";

			base.Init();
		}
	}
}
