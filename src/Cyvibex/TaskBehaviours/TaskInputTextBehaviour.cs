/*
 * When isChat is true, the object becomes TaskChat running the chat script in InputText mode;
 * otherwise it gets TaskInputTextScript on a TaskInputText object.
 */
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskInputTextBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			if (((TaskInputText)(CurrentTask)).isChat == true) {
				taskObj = new GameObject ();
				taskObj.AddComponent<TaskChatScript> ().chatType = TaskChatScript.ChatType.InputText;
				taskObj.name = "TaskChat";
			} else {
				taskObj = new GameObject ("TaskInputText");
				taskObj.AddComponent<TaskInputTextScript> ();
			}			

			base.Init();
		}
	}
}
