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
		/// first thing on screen so named or showing that text, anything else is a deep link.</summary>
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
			var t = new Thread(() => { try { Cyvibex.Server.Program.Main(new[] { port.ToString() }); } catch (System.Net.HttpListenerException) { } }) { IsBackground = true };
			t.Start();
			Thread.Sleep(200);
		}

		/// <summary>The first scene: its camera and the GameObject that carries Main.</summary>
		public static global::Main Boot()
		{
			PlayerPrefs.SetInt("api-server", 4); // Settings.ApiServer: the localhost:3000 server
			var cameraGo = new GameObject("Main Camera");
			cameraGo.tag = "MainCamera";
			var camera = cameraGo.AddComponent<Camera>();
			camera.orthographic = true;
			camera.orthographicSize = Screen.height / 2f;
			cameraGo.transform.position = new Vector3(0, 0, -1000); // behind the app's nearest layer (unSafePosZ -980)
			return new GameObject("Main").AddComponent<global::Main>();
		}

		/// <summary>A user's tap: waits up to maxFrames for an active thing on screen named so or showing
		/// that text, then presses and releases the mouse over its collider (or its nearest parent's).</summary>
		public static bool Tap(string label, int maxFrames)
		{
			Collider target = null;
			EngineLoop.RunUntil(() => (target = FindTappable(label)) != null, maxFrames);
			if (target == null) return false;
			Input.mousePosition = Camera.main.WorldToScreenPoint(target.bounds.center);
			Input.SetMouseButton(0, true);
			EngineLoop.Frame();
			Input.SetMouseButton(0, false);
			EngineLoop.Frame();
			return true;
		}

		static Collider FindTappable(string label)
		{
			foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
			{
				if (!t.gameObject.activeInHierarchy || (t.name != label && TextOf(t.gameObject) != label)) continue;
				for (var p = t; p != null; p = p.parent)
				{
					var c = p.GetComponent<Collider>();
					if (c != null && c.enabled) return c;
				}
			}
			return null;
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
