/*
 * View strings stickers, puzzle and images select the stickers script, and any other string
 * selects the letters script. The comparison is exact and case-sensitive.
 */
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskMatchBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			var task = (TaskMatch)CurrentTask;
			if (task.view == "stickers" || task.view == "puzzle" || task.view == "images")
			{
				taskObj = new GameObject ("TaskMatchStickers");
				taskObj.AddComponent<TaskMatchStickersScript>();
			}
			else
			{
				taskObj = new GameObject ("TaskMatchLetters");
				taskObj.AddComponent<TaskMatchLettersScript>();
			}

			// This overrides both constructor names, so either branch ends up named TaskMatch.
			taskObj.name = "TaskMatch";

			base.Init();
		}
	}
}
