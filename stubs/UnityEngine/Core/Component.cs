// Stand-in for Unity's UnityEngine.Component, Behaviour and MonoBehaviour (no engine here): the script lifecycle
// (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy found by reflection) and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Component : Object
	{
		internal GameObject gameObjectField;
		public GameObject gameObject => gameObjectField;
		public Transform transform => gameObjectField?.transform;
		public override string name { get => gameObjectField?.name; set { if (gameObjectField != null) gameObjectField.name = value; } }
		public string tag { get => gameObjectField.tag; set => gameObjectField.tag = value; }
		public bool CompareTag(string tag) => gameObjectField.CompareTag(tag);

		internal virtual void SyncState() { }

		public T GetComponent<T>() => gameObjectField.GetComponent<T>();
		public T[] GetComponents<T>() => gameObjectField.GetComponents<T>();
		public T GetComponentInChildren<T>() => gameObjectField.GetComponentInChildren<T>();
		public T[] GetComponentsInChildren<T>() => gameObjectField.GetComponentsInChildren<T>();
		public T GetComponentInParent<T>() => gameObjectField.GetComponentInParent<T>();
	}

	public class Behaviour : Component
	{
		internal bool enabledField = true;
		public bool enabled
		{
			get => enabledField;
			set { if (enabledField == value) return; enabledField = value; SyncState(); }
		}
		public bool isActiveAndEnabled => enabledField && gameObjectField != null && gameObjectField.activeInHierarchy;
	}

	/// <summary>
	/// No Invoke, InvokeRepeating or CancelInvoke here, which Unity's MonoBehaviour has.
	/// </summary>
	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, started, enableCalled;
		internal readonly List<Coroutine> coroutines = new List<Coroutine>();

		// ---- lifecycle (driven by GameObject and EngineLoop) ----
		internal override void SyncState()
		{
			var go = gameObjectField;
			if (destroyed || go == null || go.building || go.isAsset) return;
			if (go.activeInHierarchy && !awoken)
			{
				awoken = true;
				Call("Awake");
			}
			bool wantEnabled = !destroyed && go.activeInHierarchy && enabledField;
			if (wantEnabled && !enableCalled) { enableCalled = true; Call("OnEnable"); }
			else if (!wantEnabled && enableCalled) { enableCalled = false; Call("OnDisable"); }
			if (!go.activeInHierarchy) StopAllCoroutines();
		}

		internal bool Runnable => enableCalled && !destroyed && gameObjectField != null && gameObjectField.activeInHierarchy;

		internal void Teardown(bool andDestroy)
		{
			if (enableCalled) { enableCalled = false; Call("OnDisable"); }
			StopAllCoroutines();
			if (andDestroy) { CallOnDestroy(); EngineLoop.Unregister(this); }
		}

		internal void CallOnDestroy()
		{
			if (!awoken) return;
			awoken = false;
			Call("OnDestroy");
		}

		internal void RunStart()
		{
			started = true;
			var m = Find(GetType(), "Start");
			if (m == null) return;
			try
			{
				var r = m.Invoke(this, null);
				if (r is IEnumerator e) StartCoroutine(e);
			}
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
		}

		internal void Call(string method)
		{
			var m = Find(GetType(), method);
			if (m == null) return;
			try { m.Invoke(this, null); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
		}

		// A message with one argument (OnApplicationFocus(bool), OnTriggerEnter2D(Collider2D)...).
		internal void Call(string method, object arg)
		{
			var m = Find(GetType(), method, arg.GetType());
			if (m == null) return;
			try { m.Invoke(this, new[] { arg }); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
		}

		static readonly Dictionary<(Type, string, Type), MethodInfo> methodCache = new Dictionary<(Type, string, Type), MethodInfo>();
		static MethodInfo Find(Type type, string name, Type argType = null)
		{
			lock (methodCache)
			{
				if (methodCache.TryGetValue((type, name, argType), out var m)) return m;
				for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
					m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, argType == null ? Type.EmptyTypes : new[] { argType }, null);
				methodCache[(type, name, argType)] = m;
				return m;
			}
		}

		// ---- coroutines ----
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			// Only the IEnumerator overload exists here, while Unity can also start a coroutine by
			// method name.
			if (routine == null) throw new NullReferenceException("routine is null");
			if (gameObjectField == null || !gameObjectField.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
				return null;
			}
			var co = new Coroutine(this, routine);
			coroutines.Add(co);
			EngineLoop.AddCoroutine(co);
			co.Step();
			return co.finished ? null : co; // as Unity: a coroutine that ends in its first step gives null
		}
		/// <summary>
		/// Only the Coroutine overload exists here, while Unity can also stop one by IEnumerator or
		/// by method name.
		/// </summary>
		public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
		public void StopAllCoroutines()
		{
			foreach (var co in coroutines.ToArray()) co.Stop();
		}

		public static void print(object message) => Debug.Log(message);
	}
}
