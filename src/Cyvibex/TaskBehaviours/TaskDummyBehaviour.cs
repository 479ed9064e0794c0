/*
 * Creates a TaskDummy object and adds TaskDummyScript for the Default view, or DummyWelcomeScene
 * renamed WelcomeScene for Welcome. Any other view keeps an empty TaskDummy object.
 */
using Cyvibex.Models.Tasks;
using Cyvibex.Scenes;
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskDummyBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			var task = (TaskDummy) CurrentTask;
			taskObj = new GameObject ("TaskDummy");

			if (task.view == TaskDummy.View.Default) {
				taskObj.AddComponent<TaskDummyScript> ();
				taskObj.name = "TaskDummy";
			}
			else if (task.view == TaskDummy.View.Welcome)
			{
				taskObj.AddComponent<DummyWelcomeScene>();
				taskObj.name = "WelcomeScene";
			}
			;
			base.Init();
		}
	}
}
