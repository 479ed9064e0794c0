using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The app's wrapper over the Amplitude SDK: keeps the key, server and session, and numbers the
/// events of a session. The SDK here has no service behind it, so events go to the log only
/// (when logging is on).
/// </summary>
public class AmplitudeS
{
	static AmplitudeS instance;
	public static AmplitudeS Instance { get { return instance ?? (instance = new AmplitudeS()); } }

	public bool logging;

	string apiKey, serverUrl;
	long sessionId = -1;
	int eventId;

	public void setServerUrl(string url)
	{
		serverUrl = url;
	}

	public void init(string key)
	{
		apiKey = key;
		sessionId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		eventId = 0;
		if (logging) Debug.Log("Amplitude: session " + sessionId + " started (" + serverUrl + ")");
	}

	public void LogEvent(string eventName, Dictionary<string, object> properties)
	{
		if (string.IsNullOrEmpty(apiKey))
		{
			Debug.LogWarning("Amplitude: event " + eventName + " dropped, init was not called");
			return;
		}
		if (sessionId < 0) sessionId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		eventId++;
		if (logging)
			Debug.Log("Amplitude: #" + eventId + " " + eventName + " " + AmplitudeNS.MiniJSON.Json.Serialize(properties ?? new Dictionary<string, object>()));
	}

	public void EndSession()
	{
		if (logging && sessionId >= 0) Debug.Log("Amplitude: session " + sessionId + " ended after " + eventId + " events");
		sessionId = -1;
	}
}
