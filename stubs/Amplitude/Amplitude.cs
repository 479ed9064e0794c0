// Stand-in for the Amplitude analytics SDK's Amplitude class: no analytics service here, so it
// sends nothing anywhere; it keeps the user properties last set and logs each set, as the app's events are logged.
using System.Collections.Generic;
using UnityEngine;

public class Amplitude
{
	static Amplitude instance;

	public static Amplitude Instance
	{
		get { return instance ?? (instance = new Amplitude()); }
	}

	Dictionary<string, object> userProperties = new Dictionary<string, object>();

	public void setUserProperties(IDictionary<string, object> properties)
	{
		if (properties == null) return;
		foreach (var kv in properties) userProperties[kv.Key] = kv.Value;
		Debug.Log("Amplitude: user properties " + AmplitudeNS.MiniJSON.Json.Serialize(properties));
	}
}
