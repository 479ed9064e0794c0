using UnityEngine;

namespace Cyvibex.Models.Tasks
{
	/// <summary>
	/// Task holding a title and description, with no parsing of its own.
	/// </summary>
	public class TaskError : Task
	{
		public string title;
		public string description;
		
		public TaskError() { }
	}
}
