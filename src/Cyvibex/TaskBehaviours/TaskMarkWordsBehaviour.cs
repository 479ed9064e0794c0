/*
 * The Colorize view gets TaskMarkWordsColorizeScript on an object with the default name; every
 * other view gets TaskMarkWordsScript on a TaskMarkWords object.
 */
using Cyvibex.Models;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskMarkWordsBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			if ( ((TaskMarkWords)(CurrentTask)).view == TaskMarkWords.View.Colorize ) {
				taskObj = new GameObject ();
				taskObj.AddComponent<TaskMarkWordsColorizeScript> ();
			} else {
				taskObj = new GameObject ("TaskMarkWords");
				taskObj.AddComponent<TaskMarkWordsScript> ();
			}

			base.Init();
		}
	}
}
