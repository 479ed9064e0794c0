using UnityEngine;

namespace Cyvibex.TaskScripts.Common
{
	/// <summary>
	/// Put on a story item that can be shown and hidden by a click: the click asks the task (through
	/// OnClickVisibility) and, when it agrees, toggles the item's renderers.
	/// </summary>
	public class Visibility : MonoBehaviour
	{
		public delegate bool VisibilityCallback(int itemIdx, string itemName = null);

		/// <summary>Asked on each click with the item's index and name; true lets the item toggle.</summary>
		public static event VisibilityCallback OnClickVisibility;

		public int storyItemIdx;

		private void OnMouseUpAsButton()
		{
			if (OnClickVisibility == null || !OnClickVisibility(storyItemIdx, name)) return;
			foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = !r.enabled;
		}
	}
}
