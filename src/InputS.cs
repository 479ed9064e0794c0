using System;
using UnityEngine;

/// <summary>
/// The app's input: UnityEngine.Input, plus double clicks and the simulation the tasks ask about: a
/// press the app makes itself (the auto-test hand's), read as the left button's press at its point,
/// held there until it is released or the player presses. Lives on the Main object so it can watch the
/// real input every frame.
/// </summary>
public class InputS : MonoBehaviour
{
	const float DoubleClickTime = 0.3f;
	const int Buttons = 3;

	static bool simulation, simHeld;
	static Vector3 simPosition;
	static int simDownFrame = -1, simUpFrame = -1;

	static readonly float[] lastDownTime = { -1f, -1f, -1f }, prevDownTime = { -1f, -1f, -1f };
	static int clicksTrackedFrame = -1;

	static Action onInterrupt;

	public static bool IsSimulationMode { get { return Simulating; } }

	/// <summary>A simulation ends once its release has been read (or the clock went back before its press).</summary>
	static bool Simulating {
		get {
			if (simulation && (Time.frameCount < simDownFrame - 1 || (!simHeld && Time.frameCount > simUpFrame))) simulation = simHeld = false;
			return simulation;
		}
	}

	public static Vector3 mousePosition { get { if (Input.GetMouseButtonDown(0)) InterruptSim(); return Simulating ? simPosition : Input.mousePosition; } }

	public static bool GetMouseButton(int button) {
		return Input.GetMouseButton(button) || (Simulating && button == 0 && simHeld && Time.frameCount >= simDownFrame);
	}

	public static bool GetMouseButtonDown(int button) {
		return Input.GetMouseButtonDown(button) || (Simulating && button == 0 && Time.frameCount == simDownFrame);
	}

	/// <summary>A press at the screen point, read from the next frame's Updates on; the button stays held until SimulateRelease.</summary>
	public static void SimulatePress(Vector3 screenPosition) {
		simulation = simHeld = true;
		simPosition = screenPosition;
		simDownFrame = Time.frameCount + 1;
	}

	/// <summary>Moves the simulated pointer (a drag while it is held).</summary>
	public static void SimulateMove(Vector3 screenPosition) {
		if (simulation) simPosition = screenPosition;
	}

	/// <summary>Releases the simulated press where the pointer is, read in the next frame's Updates.</summary>
	public static void SimulateRelease() {
		if (!simulation || !simHeld) return;
		simHeld = false;
		simUpFrame = Time.frameCount + 1;
	}

	public static bool GetMouseButtonUp(int button) {
		return Input.GetMouseButtonUp(button) || (Simulating && button == 0 && Time.frameCount == simUpFrame);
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
		if (Input.GetMouseButtonDown(0)) InterruptSim();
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
