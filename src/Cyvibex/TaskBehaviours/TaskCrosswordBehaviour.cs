/*
 * Builds a TaskCrossword object carrying TaskCrosswordScript, then lets the base Init parent and
 * centre it.
 */
using Cyvibex.Models;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskCrosswordBehaviour : TaskBehaviour
	{
		
		protected override void Init()
		{
			taskObj = new GameObject ("TaskCrossword", typeof(TaskCrosswordScript));

			base.Init();
		}
	}
}
