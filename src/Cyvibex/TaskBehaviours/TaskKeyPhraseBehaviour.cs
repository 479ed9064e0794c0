/*
 * Instantiates the TaskKeyPhrase prefab from Resources instead of building an object, then names
 * and parents it.
 */
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskKeyPhraseBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			taskObj = (GameObject)Instantiate(Resources.Load("Prefabs/Tasks/MemorizeKeyVerse/TaskKeyPhrase"));
			taskObj.name = "TaskKeyPhrase";
			base.Init ();
		}
	}
}
