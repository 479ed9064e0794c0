/*
 * Task subclass with an empty constructor and nothing else of its own.
 */
using UnityEngine;
using SimpleJSON;
using Cyvibex.Models.TaskParts;

namespace Cyvibex.Models.Tasks
{
	public class TaskColorizePhrase : Task
	{	
		public TaskColorizePhrase( )
		{
		}
	}
}
