// The start: a console host doing Unity's part for the app's scripts. It starts the backend stand-in
// (stubs/Server) on 127.0.0.1:3000, points the app at it through the app's own setting, creates the
// first scene's GameObject carrying Main, runs the frame loop, passes on what a user does (taps) and
// what the platform hands over (a deep link), and at the end prints what the screen shows (the
// stand-in for the renderer).
using System;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Cyvibex.Player
{
	public static class Program
	{
		static bool serverStarted;
		[System.Runtime.InteropServices.DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

		/// <summary>Arguments in order: a number runs that many frames, "tap:<name or text>" taps the
		/// first thing on screen so named or showing that text ("#<n>" after it: the n-th in screen order),
		/// "drag:<from>:<to>" drags from one such thing to another, "type:<text>" types ("\b" backspace,
		/// "\n" enter), "key:<KeyCode>" presses a key ("key:LeftShift+C": with a modifier held; "key:RightArrow:300": held 300 frames), "hold:<x>:<frames>" holds the mouse over x, anything
		/// else is a deep link.</summary>
		public static int Main(string[] args)
		{
			setenv("SSL_CERT_FILE", Path.Combine(AppContext.BaseDirectory, "test-authority.crt"), 1); // .NET's TLS trusts the backend stand-in's test authority
			StartServer(3000);
			Boot();
			foreach (var a in args)
			{
				int n;
				if (int.TryParse(a, out n)) EngineLoop.Run(n);
				else if (a.StartsWith("tap:")) { if (!Tap(a.Substring(4), 600)) Console.WriteLine("tap: nothing on screen is " + a.Substring(4)); }
				else if (a.StartsWith("type:")) Type(a.Substring(5).Replace("\\b", "\b").Replace("\\n", "\n"));
				else if (a.StartsWith("key:")) { string spec = a.Substring(4); if (!(spec.LastIndexOf(':') > 0 && int.TryParse(spec.Substring(spec.LastIndexOf(':') + 1), out n))) n = 1; else spec = spec.Remove(spec.LastIndexOf(':'));
					var keys = Array.ConvertAll(spec.Split('+'), k => Enum.TryParse<KeyCode>(k, out var key) ? key : (KeyCode?)null); if (Array.IndexOf(keys, null) < 0) Key(n, Array.ConvertAll(keys, k => k.Value)); else Console.WriteLine("key: no KeyCode " + spec); }
				else if (a.StartsWith("hold:") && a.LastIndexOf(':') > 5 && int.TryParse(a.Substring(a.LastIndexOf(':') + 1), out n)) { if (!Hold(a.Substring(5, a.LastIndexOf(':') - 5), n, 600)) Console.WriteLine("hold: nothing on screen is " + a.Substring(5, a.LastIndexOf(':') - 5)); }
				else if (a.StartsWith("drag:") && a.IndexOf(':', 5) > 0) { if (!Drag(a.Substring(5, a.IndexOf(':', 5) - 5), a.Substring(a.IndexOf(':', 5) + 1), 600)) Console.WriteLine("drag: nothing on screen is " + a.Substring(5)); }
				else CyvibexController.deepLinkCtrl.CheckDeepLinkActivated(a);
			}
			if (args.Length == 0) EngineLoop.Run(1800);
			PrintScreen(Console.Out);
			return 0;
		}

		/// <summary>Starts the backend stand-in once; a server already listening on the port is used as it is.</summary>
		public static void StartServer(int port)
		{
			if (serverStarted) return;
			serverStarted = true;
			var t = new Thread(() => Cyvibex.Server.Program.Main(new[] { port.ToString() })) { IsBackground = true }; // returns at once when the port is taken
			t.Start();
			Thread.Sleep(200);
		}

		/// <summary>The first scene: its camera (with the components the app looks up on it) and the GameObject
		/// that carries Main; the app gets the focus in the first frame.</summary>
		public static global::Main Boot()
		{
			PlayerPrefs.SetInt("api-server", 4); // Settings.ApiServer: the localhost:3000 server
			foreach (var host in Cyvibex.IO.DownloadScript.allApiHosts) // the app's own API hosts, as its network probe asks them: this machine's backend
				UnityEngine.Networking.WebHosts.OnThisMachine[host] = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 3000);
			var cameraGo = new GameObject("Main Camera");
			cameraGo.tag = "MainCamera";
			var camera = cameraGo.AddComponent<Camera>();
			camera.orthographic = true;
			camera.orthographicSize = Screen.height / 2f;
			cameraGo.transform.position = new Vector3(0, 0, -1000); // behind the app's nearest layer (unSafePosZ -980)
			cameraGo.AddComponent<AudioListener>();
			cameraGo.AddComponent<UnityStandardAssets.ImageEffects.Blur>().enabled = false;
			cameraGo.AddComponent<Cyvibex.Utils.CameraEffects>();
			var main = new GameObject("Main").AddComponent<global::Main>();
			EngineLoop.Post(() => EngineLoop.ApplicationFocus(true)); // as Unity at the start, before the first Start
			return main;
		}

		/// <summary>A user's tap: waits up to maxFrames for an active thing on screen named so or showing
		/// that text, then presses and releases the mouse over its collider (or its nearest parent's).</summary>
		public static bool Tap(string label, int maxFrames)
		{
			if (!WaitForPoint(label, maxFrames, out var point)) return false;
			Input.mousePosition = point;
			Input.SetMouseButton(0, true);
			EngineLoop.Frame();
			Input.SetMouseButton(0, false);
			EngineLoop.Frame();
			return true;
		}

		/// <summary>A user's typing: one character a frame, as Input.inputString.</summary>
		public static void Type(string text)
		{
			foreach (char c in text)
			{
				Input.inputString = c.ToString();
				EngineLoop.Frame();
			}
		}

		/// <summary>A key held for that many frames, then released; keys before it (modifiers, "LeftShift+C") are held with it.</summary>
		public static void Key(int frames, params KeyCode[] keys)
		{
			foreach (var key in keys) Input.SetKey(key, true);
			EngineLoop.Run(frames);
			foreach (var key in keys) Input.SetKey(key, false);
			EngineLoop.Frame();
		}

		/// <summary>A user's long press: the mouse pressed over the thing for that many frames, then released.</summary>
		public static bool Hold(string label, int frames, int maxFrames)
		{
			if (!WaitForPoint(label, maxFrames, out var point)) return false;
			Input.mousePosition = point;
			Input.SetMouseButton(0, true);
			EngineLoop.Run(Math.Max(1, frames));
			Input.SetMouseButton(0, false);
			EngineLoop.Frame();
			return true;
		}

		/// <summary>A user's drag: presses over the thing shown as from, moves the mouse over 20 frames
		/// to over the thing shown as to (where it was at the press) and releases there.</summary>
		public static bool Drag(string from, string to, int maxFrames)
		{
			if (!WaitForPoint(from, maxFrames, out var start) || !WaitForPoint(to, 1, out var end)) return false;
			Input.mousePosition = start;
			Input.SetMouseButton(0, true);
			EngineLoop.Frame();
			const int steps = 20;
			for (int i = 1; i <= steps; i++)
			{
				Input.mousePosition = Vector3.Lerp(start, end, (float)i / steps);
				EngineLoop.Frame();
			}
			Input.SetMouseButton(0, false);
			EngineLoop.Frame();
			return true;
		}

		/// <summary>The screen point of the thing a label names ("x#n": the n-th on screen, top to bottom and
		/// left to right), waiting up to maxFrames for it.</summary>
		static bool WaitForPoint(string label, int maxFrames, out Vector3 point)
		{
			int n = 0, hash = label.LastIndexOf('#');
			if (hash > 0 && int.TryParse(label.Substring(hash + 1), out n) && n > 0) label = label.Substring(0, hash);
			else n = 0;
			Vector3? found = null;
			EngineLoop.RunUntil(() => (found = FindOnScreen(label, n)) != null, maxFrames);
			point = found ?? default;
			return found != null;
		}

		/// <summary>The screen point of the collider (3D or 2D) of an active thing named or showing label, or of
		/// its nearest parent with one, inside the view of the camera that shows what is on screen (the one drawn
		/// last, see Camera): the first in hierarchy order, or the n-th in screen order.</summary>
		static Vector3? FindOnScreen(string label, int n)
		{
			var cams = Camera.allCameras;
			if (cams.Length == 0) return null;
			var cam = cams[cams.Length - 1];
			var points = new System.Collections.Generic.List<Vector3>();
			foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
			{
				if (!t.gameObject.activeInHierarchy || (t.name != label && TextOf(t.gameObject) != label)) continue;
				for (var p = t; p != null; p = p.parent)
				{
					var c = p.GetComponent<Collider>();
					var c2 = p.GetComponent<Collider2D>();
					if ((c == null || !c.enabled) && (c2 == null || !c2.enabled)) continue;
					var s = cam.WorldToScreenPoint(c != null && c.enabled ? c.bounds.center : c2.bounds.center);
					if (s.z > 0 && s.x >= 0 && s.x <= Screen.width && s.y >= 0 && s.y <= Screen.height && !points.Contains(s)) points.Add(s);
					break;
				}
			}
			if (n == 0) return points.Count > 0 ? points[0] : (Vector3?)null;
			var ordered = new System.Collections.Generic.List<Vector3>(points);
			ordered.Sort((a, b) => Math.Round(a.y) != Math.Round(b.y) ? b.y.CompareTo(a.y) : a.x.CompareTo(b.x));
			return n <= ordered.Count ? ordered[n - 1] : (Vector3?)null;
		}

		/// <summary>The active GameObjects in hierarchy order, with the texts they show.</summary>
		public static void PrintScreen(TextWriter w)
		{
			w.WriteLine("--- screen ---");
			foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
				if (t.parent == null) Print(w, t, 0);
		}

		static void Print(TextWriter w, Transform t, int depth)
		{
			if (!t.gameObject.activeSelf) return;
			string text = TextOf(t.gameObject);
			w.WriteLine(new string(' ', depth * 2) + t.name + (string.IsNullOrEmpty(text) ? "" : ": \"" + text.Replace("\n", "\\n") + "\""));
			for (int i = 0; i < t.childCount; i++) Print(w, t.GetChild(i), depth + 1);
		}

		static string TextOf(GameObject go)
		{
			var sunText = go.GetComponent<ISunText>();
			if (sunText != null) return sunText.text;
			var mesh = go.GetComponent<TextMesh>();
			if (mesh != null) return mesh.text;
			var ui = go.GetComponent<UnityEngine.UI.Text>();
			return ui != null ? ui.text : null;
		}
	}
}
