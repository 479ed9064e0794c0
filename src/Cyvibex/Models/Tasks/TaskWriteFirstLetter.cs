/*
 * Declares a task type that reports a result and adds no fields or parsing of its own.
 */
using UnityEngine;
using SimpleJSON;

namespace Cyvibex.Models.Tasks
{
	public class TaskWriteFirstLetter : TaskWithResult
	{
	}
}
