/*
 * The Smileys view gets TaskClassifyChooseScript on a TaskClassifyChoose object; all other views
 * get TaskClassifyScript. The base Init then parents the object.
 */
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskClassifyBehaviour : TaskBehaviour
	{
		protected override void Init()
		{
			if (((TaskClassify)(CurrentTask)).view == TaskClassify.View.Smileys)
			{
				taskObj = new GameObject ("TaskClassifyChoose");
				taskObj.AddComponent<TaskClassifyChooseScript>();
			}
			else
			{
				taskObj = new GameObject ("TaskClassify");
				taskObj.AddComponent<TaskClassifyScript>();
			};

			base.Init ();
		}
	}
}
