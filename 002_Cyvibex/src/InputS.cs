using System;
using UnityEngine;

/// <summary>
/// The app's input: UnityEngine.Input, plus double clicks and the simulation flag the tasks ask
/// about (nothing in this build starts a simulation). Lives on the Main object so it can watch the
/// real input every frame.
/// </summary>
public class InputS : MonoBehaviour
{
	const float DoubleClickTime = 0.3f;
	const int Buttons = 3;

	static bool simulation;

	static readonly float[] lastDownTime = { -1f, -1f, -1f }, prevDownTime = { -1f, -1f, -1f };
	static int clicksTrackedFrame = -1;

	static Action onInterrupt;

	public static bool IsSimulationMode { get { return simulation; } }

	public static Vector3 mousePosition { get { return Input.mousePosition; } }

	public static bool GetMouseButton(int button) {
		return Input.GetMouseButton(button);
	}

	public static bool GetMouseButtonDown(int button) {
		return Input.GetMouseButtonDown(button);
	}

	public static bool GetMouseButtonUp(int button) {
		return Input.GetMouseButtonUp(button);
	}

	public static int touchCount { get { return Input.touchCount; } }

	public static Touch[] touchs { get { return Input.touches; } }

	public static string inputString { get { return Input.inputString; } }

	/// <summary>True on the press that follows the previous press of the button within 0.3 s.</summary>
	public static bool DoubleClick(int button) {
		TrackClicks();
		return GetMouseButtonDown(button) && prevDownTime[button] >= 0f && lastDownTime[button] - prevDownTime[button] <= DoubleClickTime;
	}

	/// <summary>Ends the simulation (the player took over) and tells the subscriber.</summary>
	public static void InterruptSim() {
		if (!simulation) return;
		simulation = false;
		if (onInterrupt != null) onInterrupt();
	}

	public static void SubscribeOnInterruptEvent(Action callback) {
		onInterrupt = callback;
	}

	public static void UnsubscribeOnInterruptEvent() {
		onInterrupt = null;
	}

	void Update() {
		TrackClicks();
	}

	static void TrackClicks() {
		if (clicksTrackedFrame == Time.frameCount) return;
		clicksTrackedFrame = Time.frameCount;
		for (int b = 0; b < Buttons; b++) {
			if (GetMouseButtonDown(b)) {
				prevDownTime[b] = lastDownTime[b];
				lastDownTime[b] = Time.realtimeSinceStartup;
			}
		}
	}
}
