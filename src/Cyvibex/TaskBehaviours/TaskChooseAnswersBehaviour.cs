/*
 * Chooses the script for a choose-answers task from its view. Init casts the current task to
 * TaskChooseAnswers, creates an empty GameObject and adds the one component mapped to that view.
 * It then names the object TaskChooseAnswers and passes it to the base Init to be parented and
 * centred.
 */
using Cyvibex.Models;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskChooseAnswersBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			var task = (TaskChooseAnswers) CurrentTask;

			if (task.view == TaskChooseAnswers.View.PositionedButtons)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<TaskChooseAnswersPositionedButtonsScript>();
			}
			else if (task.view == TaskChooseAnswers.View.Images)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<TaskChooseAnswersImagesScript>();
			}
			else if (task.view == TaskChooseAnswers.View.Carousel)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<TaskChooseAnswersCarouselScript>();
			}
			else if (task.view == TaskChooseAnswers.View.Opposites)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<TaskChooseAnswersOppositScript>();
			}
			else if (task.view == TaskChooseAnswers.View.Sort)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<TaskSortScript>();
			}
			else if (task.view == TaskChooseAnswers.View.Music || task.view == TaskChooseAnswers.View.AudioStory)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<MusicScene>();
			}
			else if (task.view == TaskChooseAnswers.View.Video)
			{
				taskObj = new GameObject();
				taskObj.AddComponent<VideoScene>();
			}
			else if (task.view == TaskChooseAnswers.View.UserInfo)
			{
				taskObj = new GameObject();
				taskObj.AddComponent<Scenes.AgeSelectionScene>();
			}
			else if (task.view == TaskChooseAnswers.View.Shop)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<ShopScene>();
			}
			else if (task.view == TaskChooseAnswers.View.Stickers)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<StickersScene>();
			}
			else if (task.view == TaskChooseAnswers.View.Drop)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<TaskChooseAnswersDropScript>();
			}
			else if (task.view == TaskChooseAnswers.View.ImagePairs)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<TaskChooseAnswersImagePairsScript>();
			}
			else if (task.view == TaskChooseAnswers.View.Toggle)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<TaskChooseAnswersToggleScript>();
			}
			else if (task.view == TaskChooseAnswers.View.Snake)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<TaskSnakeScript>();
			}
			else if (task.view == TaskChooseAnswers.View.Chat)
			{
				// The chat script serves several task types, so chatType sets it to behave as a
				// choose-answer chat.
				taskObj = new GameObject ();
				taskObj.AddComponent<TaskChatScript>().chatType = TaskChatScript.ChatType.ChooseAnswer;
			}
			else
			{
				// Any view not listed above falls back to the default choose-answers script.
				taskObj = new GameObject ();
				taskObj.AddComponent<TaskChooseAnswersDefaultScript>();
			}

			// Every branch gets the same name, so the object name does not show which view was
			// chosen.
			taskObj.name = "TaskChooseAnswers";

			base.Init ();
		}
	}
}
