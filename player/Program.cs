// The start: a console host doing Unity's part for the app's scripts. It starts the backend stand-in
// (stubs/Server) on 127.0.0.1:3000, points the app at it through the app's own setting, creates the
// first scene's GameObject carrying Main, runs the frame loop, hands over a deep link as the platform
// would, and at the end prints what the screen shows (the stand-in for the renderer).
using System;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Cyvibex.Player
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			string deepLink = null;
			int frames = 1800;
			foreach (var a in args)
			{
				int n;
				if (int.TryParse(a, out n)) frames = n; else deepLink = a;
			}
			StartServer(3000);
			Boot(deepLink);
			EngineLoop.Run(frames);
			PrintScreen(Console.Out);
			return 0;
		}

		public static void StartServer(int port)
		{
			var t = new Thread(() => Cyvibex.Server.Program.Main(new[] { port.ToString() })) { IsBackground = true };
			t.Start();
			Thread.Sleep(200);
		}

		/// <summary>The first scene: its camera and the GameObject that carries Main.</summary>
		public static global::Main Boot(string deepLink)
		{
			PlayerPrefs.SetInt("api-server", 4); // Settings.ApiServer: the localhost:3000 server
			var cameraGo = new GameObject("Main Camera");
			cameraGo.tag = "MainCamera";
			var camera = cameraGo.AddComponent<Camera>();
			camera.orthographic = true;
			camera.orthographicSize = Screen.height / 2f;
			cameraGo.transform.position = new Vector3(0, 0, -10);
			var main = new GameObject("Main").AddComponent<global::Main>();
			if (!string.IsNullOrEmpty(deepLink))
				CyvibexController.deepLinkCtrl.CheckDeepLinkActivated(deepLink);
			return main;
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
