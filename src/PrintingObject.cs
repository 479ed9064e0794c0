using System;
using UnityEngine;

public class PrintingObject : MonoBehaviour {

	Action<string> callback;
	/// <summary>
	/// Calling Init again replaces any earlier handler; only one is kept.
	/// </summary>
	public void Init (Action<string> cb = null) {
		callback = cb;
	}

	void OnDestroy () {
	}

	// The desktop browser opens the page and prints it from there.
	public void PrintURL (string url) {
		Application.OpenURL (url);
	}

	public void ShareURL (string url, string text) {
		PlatformAPIs.Share (string.IsNullOrEmpty (text) ? url : text + " " + url);
	}

	/// <summary>
	/// Drops the message silently when Init was never called or was given null.
	/// </summary>
	public void CallFromJS (string message) {
		if (callback != null) {
			callback (message);
		}
	}
}
