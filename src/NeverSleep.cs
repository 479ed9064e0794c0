using UnityEngine;

/// <summary>
/// Keeps the screen awake for a while after the player's last activity. A phone player hands the
/// window to Screen.sleepTimeout; on a desktop the display's sleep is the system's own, so the
/// window is only kept and its end logged.
/// </summary>
public class NeverSleep : MonoBehaviour
{
	const float KeepAwakeSeconds = 120f;
	static float awakeUntil = -1f;

	public static void SetNeverSleep() {
		awakeUntil = Time.realtimeSinceStartup + KeepAwakeSeconds;
	}

	void Update() {
		if (awakeUntil >= 0f && Time.realtimeSinceStartup > awakeUntil) {
			awakeUntil = -1f;
			Debug.Log("NeverSleep: no activity for " + KeepAwakeSeconds + " s, the screen may sleep");
		}
	}
}
