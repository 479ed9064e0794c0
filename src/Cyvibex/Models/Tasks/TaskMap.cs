/*
 * TaskAnimatedStory subclass that adds only an empty constructor.
 */
namespace Cyvibex.Models.Tasks
{
	public class TaskMap : TaskAnimatedStory
	{
		public TaskMap() { }
	}
}
