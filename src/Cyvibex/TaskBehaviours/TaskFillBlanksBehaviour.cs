/*
 * Uses TaskTextReaderScript when the task's textReader flag is set, otherwise
 * TaskFillBlanksScript, each on its own named object.
 */
using Cyvibex.Models;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskFillBlanksBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			if ( ((TaskFillBlanks)(CurrentTask)).textReader)
			{
				taskObj = new GameObject("TaskTextReader");
				taskObj.AddComponent<TaskTextReaderScript>();
			}
			else
			{
				taskObj = new GameObject("TaskFillBlanks");
				taskObj.AddComponent<TaskFillBlanksScript>();
			}

			base.Init();
		}
	}
}
