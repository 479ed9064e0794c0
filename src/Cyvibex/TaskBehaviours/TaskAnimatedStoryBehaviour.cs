/*
 * Builds the child object for an animated-story task. Init casts the current task to
 * TaskAnimatedStory and creates a GameObject carrying the one component that matches its view. It
 * then names the object and calls the base Init, which parents and centres it.
 */
using Cyvibex.Models;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskAnimatedStoryBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			var task = (TaskAnimatedStory)CurrentTask;
			var name = "TaskAnimatedStory";

			if (task.view == TaskAnimatedStory.View.Small)
			{
				// The Small view passes the component type to the constructor; the other views add
				// the component after creating an empty object, which has the same effect.
				taskObj = new GameObject (name, typeof(TaskAnimatedStoryScript));
			}
			else if (task.view == TaskAnimatedStory.View.ShareScene)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<Scenes.ShareScreen>();
			}
			else if (task.view == TaskAnimatedStory.View.RateScene) 
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<Scenes.RateScreen>();
			}
			else if (task.view == TaskAnimatedStory.View.NotifyScene) 
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<Scenes.NotifyScene>();
			}
			else if (task.view == TaskAnimatedStory.View.PaperScene)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<Scenes.PaperScene>();
			}
			else if (task.view == TaskAnimatedStory.View.LabScene)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<Scenes.LabScene>();
			} else if (task.view == TaskAnimatedStory.View.TaskMap)
			{
				taskObj = new GameObject ();
				taskObj.AddComponent<TaskMapScript>();
				// TaskMap is the only view that replaces the default name, so the object is named
				// after the map rather than the story.
				name = "TaskMap";
			};

			taskObj.name = name;

			base.Init();
		}
	}
}
