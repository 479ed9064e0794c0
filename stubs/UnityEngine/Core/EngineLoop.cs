// The host's side of the engine (not a Unity API) and a stand-in for Unity's UnityEngine.Time: the frame loop
// that runs Start/FixedUpdate/the 3D and 2D triggers/the mouse messages/Update/coroutines/LateUpdate/destroys; game
// time advances 1/60 s per frame without sleeping. As in Unity, the thread that runs the frames has a synchronization
// context that runs the continuations of the scripts' awaits in the next frame, on that thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace UnityEngine
{
	public static class EngineLoop
	{
		public const float FrameSeconds = 1f / 60f;
		static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<(Object obj, float due)> destroyQueue = new List<(Object, float)>();
		static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
		internal static bool InEndOfFrame;
		static readonly GameObject[] mouseTargets = new GameObject[2]; // 3D, 2D

		public static event Action OnFrame;
		// Plug-in stand-ins (DOTween's tweens, Firebase's in-memory stores) drop their state here on Reset.
		internal static event Action OnReset;

		internal static void Register(MonoBehaviour mb) => behaviours.Add(mb);
		internal static void Unregister(MonoBehaviour mb) => behaviours.Remove(mb);
		internal static void AddCoroutine(Coroutine co) => coroutines.Add(co);
		internal static void ScheduleDestroy(Object obj, float delay) => destroyQueue.Add((obj, Time.time + Math.Max(0f, delay)));

		public static void Post(Action a) { if (a != null) posted.Enqueue(a); }

		sealed class FrameContext : System.Threading.SynchronizationContext
		{
			public override void Post(System.Threading.SendOrPostCallback d, object state) => EngineLoop.Post(() => d(state));
		}

		public static void Frame()
		{
			if (System.Threading.SynchronizationContext.Current == null) System.Threading.SynchronizationContext.SetSynchronizationContext(new FrameContext());
			Time.Advance(FrameSeconds);
			while (posted.TryDequeue(out var a)) Guard(a);

			RunStarts();
			var snapshot = behaviours.ToArray();
			foreach (var mb in snapshot) if (mb.started && mb.Runnable) mb.Call("FixedUpdate");
			Physics.SendTriggers();
			Physics2D.SendTriggers();
			MouseMessages();
			foreach (var mb in snapshot) if (mb.started && mb.Runnable) mb.Call("Update");

			int frame = Time.frameCount;
			foreach (var co in coroutines.ToArray())
				if (co.CanResume(frame)) co.Step();

			RunStarts();
			foreach (var mb in behaviours.ToArray()) if (mb.started && mb.Runnable) mb.Call("LateUpdate");

			Guard(() => OnFrame?.Invoke());

			InEndOfFrame = true;
			try
			{
				foreach (var co in coroutines.ToArray())
					if (!co.finished && co.endOfFrame >= 0 && co.endOfFrame <= frame) co.Step();
			}
			finally { InEndOfFrame = false; }

			coroutines.RemoveAll(c => c.finished);
			Input.EndFrame();
			ProcessDestroys();
		}

		// As in Unity, a script added during a Start, an Update or a coroutine gets its Start in the same frame: before
		// the Updates (also when added by another's Start) or before the LateUpdates, so before the frame's destroys.
		static void RunStarts()
		{
			for (bool any = true; any; )
			{
				any = false;
				foreach (var mb in behaviours.ToArray()) if (!mb.started && mb.Runnable) { mb.RunStart(); any = true; }
			}
		}

		// Unity's OnMouseDown/OnMouseDrag/OnMouseUp/OnMouseUpAsButton, once for the 3D colliders and once for the 2D
		// ones: the ray through the mouse of the camera drawn last (what is on screen; each camera clears it, see Camera)
		// picks the nearest collider; the press goes to its GameObject's scripts, the drag (each later frame while held)
		// and the release to the same ones (the release as a button when the mouse is still over it).
		static void MouseMessages()
		{
			bool down = Input.GetMouseButtonDown(0), up = Input.GetMouseButtonUp(0);
			if (!down && !up && !Input.GetMouseButton(0)) return;
			var cams = Camera.allCameras;
			var cam = cams.Length > 0 ? cams[cams.Length - 1] : null;
			GameObject hit = null, hit2D = null;
			if (cam != null)
			{
				var ray = cam.ScreenPointToRay(Input.mousePosition);
				if (Physics.Raycast(ray, out var h)) hit = h.collider.gameObject;
				var h2 = Physics2D.Raycast(ray.origin, Vector2.zero);
				if (h2) hit2D = h2.collider.gameObject;
			}
			MouseMessages(0, hit, down, up);
			MouseMessages(1, hit2D, down, up);
		}

		static void MouseMessages(int i, GameObject hit, bool down, bool up)
		{
			if (down) { mouseTargets[i] = hit; Send(hit, "OnMouseDown"); }
			else if (!up && mouseTargets[i] != null) Send(mouseTargets[i], "OnMouseDrag");
			if (up && mouseTargets[i] != null)
			{
				var target = mouseTargets[i];
				mouseTargets[i] = null;
				Send(target, "OnMouseUp");
				if (target == hit) Send(target, "OnMouseUpAsButton");
			}
		}

		static void Send(GameObject go, string message)
		{
			if (go == null) return;
			foreach (var mb in go.GetComponents<MonoBehaviour>()) if (mb.Runnable) mb.Call(message);
		}

		static void ProcessDestroys()
		{
			if (destroyQueue.Count == 0) return;
			var due = destroyQueue.FindAll(d => d.due <= Time.time);
			destroyQueue.RemoveAll(d => d.due <= Time.time);
			foreach (var d in due) Guard(() => Object.DestroyNow(d.obj));
		}

		/// <summary>Unity's OnApplicationFocus to every running script (the app gaining or losing the focus).</summary>
		public static void ApplicationFocus(bool hasFocus)
		{
			foreach (var mb in behaviours.ToArray()) if (mb.Runnable) mb.Call("OnApplicationFocus", hasFocus);
		}

		public static void Run(int frames)
		{
			for (int i = 0; i < frames; i++) Frame();
		}

		public static bool RunUntil(Func<bool> done, int maxFrames)
		{
			for (int i = 0; i < maxFrames; i++)
			{
				if (done()) return true;
				Frame();
			}
			return done();
		}

		public static void Reset()
		{
			GameObject.DestroyAllForReset();
			Resources.ClearCache();
			behaviours.Clear();
			coroutines.Clear();
			destroyQueue.Clear();
			mouseTargets[0] = mouseTargets[1] = null;
			while (posted.TryDequeue(out _)) { }
			Time.ResetClock();
			Input.ResetState();
			Physics.ResetTriggers();
			Physics2D.ResetTriggers();
			OnReset?.Invoke();
		}

		static void Guard(Action a)
		{
			try { a(); }
			catch (Exception e) { Debug.LogException(e); }
		}
	}

	public static class Time
	{
		static double unscaled, scaled; // summed in double, as Unity keeps its clocks
		public static float time => (float)scaled;
		public static float deltaTime { get; private set; }
		public static float realtimeSinceStartup => (float)unscaled;
		public static float timeScale { get; set; } = 1f;
		public static int frameCount { get; private set; }

		internal static void Advance(float dt)
		{
			frameCount++;
			unscaled += dt;
			deltaTime = dt * timeScale;
			scaled += deltaTime;
		}

		internal static void ResetClock()
		{
			unscaled = 0; scaled = 0; deltaTime = 0; frameCount = 0; timeScale = 1f;
		}
	}
}
