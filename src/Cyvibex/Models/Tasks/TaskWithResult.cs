/*
 * Base class for tasks that report a result: HasResult returns true.
 */
using SimpleJSON;

namespace Cyvibex.Models.Tasks {
	public class TaskWithResult : Task {
		#region Property Implementations
		public override bool HasResult {
			get {
				return true;
			}
		}
		#endregion
	}
}
