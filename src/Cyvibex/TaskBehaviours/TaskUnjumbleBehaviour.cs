/*
 * Picks the unjumble script. A chat-flagged task allowed by User.IsUserVELVATIX or
 * allowUnjumbleAsChat becomes a chat that expects the task text word by word, with its stored
 * result marked as chat. Otherwise the Words, Letters, Traffic, Codelock and Jigsaw views each get
 * their own named object and script.
 */
using Cyvibex.Models;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskUnjumbleBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			var task = (TaskUnjumble)CurrentTask;

			if (task.isChat && (User.IsUserVELVATIX || Common.Features.HasFlag("allowUnjumbleAsChat"))) {
				taskObj = new GameObject ();

				var taskResult = LessonResult.GetTaskResult (task);
				if (taskResult != null) {
					taskResult.taskViewType = "chat";
				}

				var taskChat = taskObj.AddComponent<TaskChatScript> ();
				taskChat.chatType = TaskChatScript.ChatType.InputTextSimulation;

				// Splits on spaces and newlines and drops empty pieces, so "big  red\ndog" gives
				// three expected words: big, red and dog. Other whitespace, such as tabs, stays
				// inside words.
				foreach (var answerword in task.text.Split(new [] { ' ', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)) {
					taskChat.correctAnswerWords.Add (answerword);
				}

				taskObj.name = "TaskUnjumble_Chat";
			} else if (task.view == TaskUnjumble.View.Words)
			{
				taskObj = new GameObject ("TaskUnjumbleWords");
				taskObj.AddComponent<TaskUnjumbleWordsScript> ();
			} else if (task.view == TaskUnjumble.View.Letters)
			{
				taskObj = new GameObject ("TaskUnjumbleLetters");
				taskObj.AddComponent<TaskUnjumbleLettersScript> ();
			} else if (task.view == TaskUnjumble.View.Traffic)
			{
				taskObj = new GameObject ("TaskUnjumbleLettersTraffic");
				taskObj.AddComponent<TaskUnjumbleLettersTrafficScript> ();
			} else if (task.view == TaskUnjumble.View.Codelock)
			{
				taskObj = new GameObject ("TaskUnjumbleCodeLock");
				taskObj.AddComponent<TaskUnjumbleCodelockScript> ();
			} else if (task.view == TaskUnjumble.View.Jigsaw)
			{
				taskObj = new GameObject ("TaskUnjumbleJigsaw");
				taskObj.AddComponent<TaskUnjumbleJigsawScript> ();
			} else
			{
				// Unknown views fall back to the letters script, the same as the Letters view.
				taskObj = new GameObject ("TaskUnjumbleLetters");
				taskObj.AddComponent<TaskUnjumbleLettersScript> ();
			};
			base.Init();
		}
	}
}
