using System;
using UnityEngine;

/// <summary>
/// The app's input: UnityEngine.Input, or while an auto-test or a hint simulates the player, the
/// simulated pointer and typed text. A real press or touch interrupts the simulation. Lives on the
/// Main object so it can watch the real input every frame.
/// </summary>
public class InputS : MonoBehaviour
{
	const float DoubleClickTime = 0.3f;
	const int Buttons = 3;

	static bool simulation;
	static Vector3 simPosition;
	static bool simPressed;
	static int simDownFrame = -1, simUpFrame = -1;
	static string simTyped = string.Empty;
	static int simTypedFrame = -1;

	static readonly float[] lastDownTime = { -1f, -1f, -1f }, prevDownTime = { -1f, -1f, -1f };
	static int clicksTrackedFrame = -1;

	static Action onInterrupt;

	public static bool IsSimulationMode { get { return simulation; } }

	public static Vector3 mousePosition { get { return simulation ? simPosition : Input.mousePosition; } }

	public static bool GetMouseButton(int button) {
		return simulation ? button == 0 && simPressed : Input.GetMouseButton(button);
	}

	public static bool GetMouseButtonDown(int button) {
		return simulation ? button == 0 && simDownFrame == Time.frameCount : Input.GetMouseButtonDown(button);
	}

	public static bool GetMouseButtonUp(int button) {
		return simulation ? button == 0 && simUpFrame == Time.frameCount : Input.GetMouseButtonUp(button);
	}

	public static int touchCount { get { return simulation ? 0 : Input.touchCount; } }

	public static Touch[] touchs { get { return simulation ? new Touch[0] : Input.touches; } }

	public static string inputString {
		get { return simulation ? (simTypedFrame == Time.frameCount ? simTyped : string.Empty) : Input.inputString; }
	}

	/// <summary>True on the press that follows the previous press of the button within 0.3 s.</summary>
	public static bool DoubleClick(int button) {
		TrackClicks();
		return GetMouseButtonDown(button) && prevDownTime[button] >= 0f && lastDownTime[button] - prevDownTime[button] <= DoubleClickTime;
	}

	/// <summary>Moves the simulated pointer and presses or releases it; starts the simulation.</summary>
	public static void SimulatePointer(Vector3 position, bool pressed) {
		simulation = true;
		simPosition = position;
		if (pressed && !simPressed) simDownFrame = Time.frameCount;
		if (!pressed && simPressed) simUpFrame = Time.frameCount;
		simPressed = pressed;
	}

	/// <summary>Types text as the simulated player, read through inputString this frame.</summary>
	public static void SimulateTyping(string text) {
		simulation = true;
		simTyped = text ?? string.Empty;
		simTypedFrame = Time.frameCount;
	}

	/// <summary>Ends the simulation (the player took over) and tells the subscriber.</summary>
	public static void InterruptSim() {
		if (!simulation) return;
		simulation = false;
		simPressed = false;
		simTyped = string.Empty;
		if (onInterrupt != null) onInterrupt();
	}

	public static void SubscribeOnInterruptEvent(Action callback) {
		onInterrupt = callback;
	}

	public static void UnsubscribeOnInterruptEvent() {
		onInterrupt = null;
	}

	void Update() {
		if (simulation && (Input.GetMouseButtonDown(0) || Input.touchCount > 0 || Input.inputString.Length > 0))
			InterruptSim();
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
