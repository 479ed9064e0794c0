/*
 * A chat-flagged first-letter task is shown as a chat when User.IsUserVELVATIX or the
 * allowFirstLetterAsChat flag allows it. In that case its stored result, if any, is marked as chat
 * view. Otherwise TaskFirstLetterScript is used.
 */
using Cyvibex.Models;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskFirstLetterBehaviour : TaskBehaviour
	{
		protected override void Init ()
		{
			var task = (TaskFirstLetter)CurrentTask;

			if (task.isChat && (User.IsUserVELVATIX || Common.Features.HasFlag("allowFirstLetterAsChat"))) {
				taskObj = new GameObject ();

				var taskResult = LessonResult.GetTaskResult (task);
				if (taskResult != null) {
					taskResult.taskViewType = "chat";
				}

				var taskChat = taskObj.AddComponent<TaskChatScript> ();
				taskChat.chatType = TaskChatScript.ChatType.InputTextSimulation;

				var answer = string.Empty;
				// Joins the letters in order into one expected word; for example, letters C, A and
				// T give CAT.
				foreach (var flchar in task.flChars) {
					answer += flchar.letter;
				}

				taskChat.correctAnswerWords.Add (answer);

				taskObj.name = "TaskFirstLetter_Chat";
			} else {
				taskObj = new GameObject("TaskFirstLetter");
				taskObj.AddComponent<TaskFirstLetterScript>();
			}

			base.Init();
		}
	}
}
