// Stand-in for the Amplitude analytics SDK's Amplitude class: no analytics service here, so it
// sends nothing anywhere; it only keeps the user properties last set.
using System.Collections.Generic;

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
	}
}
