/*
 * Declares a task script that adds no members to its TaskScript base.
 */
namespace Cyvibex.TaskScripts {
	public class TaskWriteFirstLetterScript : TaskScript {
	}
}
