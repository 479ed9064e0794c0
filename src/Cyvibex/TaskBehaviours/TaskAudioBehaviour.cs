/*
 * Audio tasks reuse TaskWebViewBehaviour unchanged and add no members.
 */
namespace Cyvibex.TaskBehaviours
{
	public class TaskAudioBehaviour : TaskWebViewBehaviour
	{
	}
}
