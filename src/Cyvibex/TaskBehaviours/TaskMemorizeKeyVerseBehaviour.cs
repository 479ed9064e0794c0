/*
 * Creates one TaskMemorizeKeyVerse object and picks its script. A chat-flagged task allowed by
 * User.IsUserVELVATIX or the allowMemorizeAsChat flag becomes a chat in InputTextSimulation mode,
 * with its result marked as chat. Otherwise the Seabattle, FollowArrows and Phrase views each get
 * their own script.
 */
using Cyvibex.Models;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskMemorizeKeyVerseBehaviour : TaskBehaviour
	{		
		protected override void Init()
		{
			var task = (TaskMemorizeKeyVerse)CurrentTask;

			taskObj = new GameObject ("TaskMemorizeKeyVerse");

			if (task.isChat && (User.IsUserVELVATIX || Common.Features.HasFlag("allowMemorizeAsChat"))) {
				var taskResult = LessonResult.GetTaskResult (task);
				if (taskResult != null) {
					taskResult.taskViewType = "chat";
				}							

				// Unlike the first-letter and unjumble chats, no expected answer words are added
				// here.
				var taskChat = taskObj.AddComponent<TaskChatScript> ();
				taskChat.chatType = TaskChatScript.ChatType.InputTextSimulation;

				taskObj.name = "TaskMemorize_Chat";
			} 
			else {
				if (task.view == TaskMemorizeKeyVerse.View.Seabattle) {
					taskObj.AddComponent<TaskSeaBattleScript> ();
				} else if (task.view == TaskMemorizeKeyVerse.View.FollowArrows) {
					taskObj.AddComponent<TaskMemorizeKeyVerseArrowScript> ();
				} else if (task.view == TaskMemorizeKeyVerse.View.Phrase) {
					taskObj.AddComponent<TaskMemorizeKeyVersePhraseScript> ();
				} else {
					// Any other view falls back to the default memorize script.
					taskObj.AddComponent<TaskMemorizeKeyVerseScript> ();
				}
			}
			base.Init();
		}
	}
}
