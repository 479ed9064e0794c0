/*
 * Builds one empty object and adds a script by view. Both find-words views share
 * TaskFindWordsScript, RevealText uses TaskRevealTextScript, and Chat uses the chat script in
 * FindWords mode.
 */
using Cyvibex.Models;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.RevealText;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskFindWordsBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			var task = (TaskFindWords) CurrentTask;

			taskObj = new GameObject ();

			switch (task.view)
			{
			case TaskFindWords.View.FindWords:
			case TaskFindWords.View.FindWordsAngled:
				taskObj.AddComponent<TaskFindWordsScript> ();
				taskObj.name = "TaskFindWords";
				break;
			case TaskFindWords.View.RevealText:
				taskObj.AddComponent<TaskRevealTextScript> ();
				taskObj.name = "TaskRevealText";
				break;
			case TaskFindWords.View.Chat:
				taskObj.AddComponent<TaskChatScript> ().chatType = TaskChatScript.ChatType.FindWords;
				taskObj.name = "TaskFindWords_Chat";
				break;
			// Other views leave the object empty, with Unity's default name, before it is
			// parented.
			default:
				break;
			}															

			base.Init();
		}
	}
}
