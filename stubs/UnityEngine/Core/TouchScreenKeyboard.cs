// Stand-in for Unity's UnityEngine.TouchScreenKeyboard (no touch screen here): not supported on this desktop
// host and no area is covered; an opened keyboard holds its text and state so they read back.
namespace UnityEngine
{
	public enum TouchScreenKeyboardType { Default = 0 }

	public class TouchScreenKeyboard
	{
		public enum Status { Visible = 0, Done = 1, Canceled = 2, LostFocus = 3 }

		public static bool isSupported => false;
		public static bool isInPlaceEditingAllowed => false;
		public static bool hideInput { get; set; }
		public static Rect area => new Rect(0f, 0f, 0f, 0f);

		bool activeField;

		public string text { get; set; }
		public Status status { get; private set; }

		// Closing it from code leaves it lost focus, as the keyboard went away without Done or Cancel.
		public bool active
		{
			get => activeField;
			set
			{
				activeField = value;
				status = value ? Status.Visible : status == Status.Visible ? Status.LostFocus : status;
			}
		}

		public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection,
			bool multiline, bool secure, bool alert)
		{
			return new TouchScreenKeyboard { text = text ?? "", active = true };
		}
	}
}
