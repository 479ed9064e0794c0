/*
 * Task behaviour whose Init override does nothing.
 */
namespace Cyvibex.TaskBehaviours {

    public class TaskWriteFirstLetterBehaviour : TaskBehaviour {

        protected override void Init () {
        }
    }
}
