// Stand-in for Unity's UnityEngine.Input, Touch, TouchPhase and KeyCode (no input device here): no key or mouse button is pressed
// and nothing is typed unless the host sets it, and there is no touch screen; "Down"/"Up" and the typed text hold for the frame
// in which the host set them.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3 }

	public enum KeyCode
	{ Space = 32, Escape = 27,
		B = 98, C = 99, E = 101, G = 103, J = 106, L = 108, N = 110, P = 112, T = 116, V = 118, W = 119,
		RightArrow = 275, LeftArrow = 276, F5 = 286, RightShift = 303, LeftShift = 304,
		Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
	}

	public struct Touch
	{
		public Vector2 position { get; set; }
		public Vector2 deltaPosition { get; set; }
		public TouchPhase phase { get; set; }
	}

	public static class Input
	{
		static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
		static Touch[] touchList = new Touch[0];

		public static Vector3 mousePosition { get; set; }
		public static DeviceOrientation deviceOrientation { get; set; } = DeviceOrientation.Unknown;
		/// <summary>The characters typed in the current frame ('\b' backspace, '\n' enter); set by the host.</summary>
		public static string inputString { get; set; } = "";

		// ---- host side (not Unity API) ----
		public static void SetKey(KeyCode key, bool pressed)
		{
			if (pressed && held.Add(key)) down.Add(key);
			else if (!pressed && held.Remove(key)) up.Add(key);
		}
		public static void SetMouseButton(int button, bool pressed) => SetKey(KeyCode.Mouse0 + button, pressed);

		internal static void EndFrame() { down.Clear(); up.Clear(); inputString = ""; }
		internal static void ResetState()
		{
			held.Clear(); down.Clear(); up.Clear(); touchList = new Touch[0];
			mousePosition = default; inputString = ""; deviceOrientation = DeviceOrientation.Unknown;
		}

		// ---- Unity API ----
		public static bool GetKey(KeyCode key) => held.Contains(key);
		public static bool GetKeyDown(KeyCode key) => down.Contains(key);
		public static bool GetKeyUp(KeyCode key) => up.Contains(key);
		public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);
		public static bool anyKey => held.Count > 0;
		public static float GetAxis(string axisName) => 0f;
		public static int touchCount => touchList.Length;
		public static Touch GetTouch(int index) => touchList[index];
		public static Touch[] touches => (Touch[])touchList.Clone();
	}
}
