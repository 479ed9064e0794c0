/*
 * Holds one option of a choice message: an id, a payload object, a correctness flag, a colour and
 * a media path. The id, payload and flag are set only through the constructors and are exposed
 * read-only.
 */
using UnityEngine;

namespace Cyvibex.Handlers
{
	//this class describes a choose option for ChooseMessage
	public class ChooseItem
	{
		readonly private int id;
		readonly private bool correct;
		private object obj;
		public string imageText;
		public string imagePath;

		public Color color;
		/// <summary>
		/// With no arguments, the option gets id 0, no payload, a false flag, the default colour
		/// and a null image path.
		/// </summary>
		public ChooseItem()
		{
			this.id = 0;
			obj = null;
		}
		public ChooseItem(int itemId, object itemObj, bool correctFlag = false, Color c = default, string pathToMedia = "")
		{
			this.id = itemId;
			this.obj = itemObj;
			correct = correctFlag;
			color = c;
			imagePath = pathToMedia;
		}
		public int Id { get { return id; } }
		public object Object { get { return obj; } }
		public bool Correct { get { return correct; } }
	}
}
