// Stand-in for Unity's UnityEngine.Object (no engine here): Unity's null semantics, Destroy, Instantiate, Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	[Flags]
	public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2 }

	public class Object
	{
		static int nextId;
		int instanceId = System.Threading.Interlocked.Increment(ref nextId);
		string nameField = "";
		internal bool destroyed;

		public virtual string name { get => nameField; set => nameField = value ?? ""; }
		public HideFlags hideFlags { get; set; }
		public int GetInstanceID() => instanceId;
		public override string ToString() => name + " (" + GetType().FullName + ")";
		public override bool Equals(object other) => ReferenceEquals(this, other);
		public override int GetHashCode() => instanceId;

		static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
		public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => !IsNull(o);

		// ---- destroy ----
		public static void Destroy(Object obj) => Destroy(obj, 0f);
		public static void Destroy(Object obj, float t)
		{
			if (IsNull(obj)) return;
			EngineLoop.ScheduleDestroy(obj, t);
		}
		public static void DestroyImmediate(Object obj) => DestroyNow(obj);

		internal static void DestroyNow(Object obj)
		{
			if (IsNull(obj)) return;
			switch (obj)
			{
				case GameObject go: go.DestroyTree(); break;
				case Transform _: Debug.LogError("Destroying the Transform component is not permitted. Destroy the GameObject instead."); break;
				case Component c: c.gameObject.RemoveComponent(c); break;
				default: obj.OnDestroyAsset(); obj.destroyed = true; break;
			}
		}
		internal virtual void OnDestroyAsset() { }

		// ---- find ----
		public static T FindObjectOfType<T>() where T : Object
		{
			foreach (var o in FindAll(typeof(T), false)) return (T)o;
			return null;
		}
		public static T[] FindObjectsOfType<T>() where T : Object
		{
			var list = new List<T>();
			foreach (var o in FindAll(typeof(T), false)) list.Add((T)o);
			return list.ToArray();
		}

		static IEnumerable<Object> FindAll(Type type, bool includeInactive)
		{
			foreach (var go in GameObject.SceneObjects())
			{
				if (!includeInactive && !go.activeInHierarchy) continue;
				if (type.IsInstanceOfType(go)) yield return go;
				foreach (var c in go.ComponentList())
					if (type.IsInstanceOfType(c) && !c.destroyed) yield return c;
			}
		}

		// ---- instantiate ----
		public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);
		public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);
		public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)CloneObject(original, parent, instantiateInWorldSpace, null, null);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, false, position, rotation);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, false, position, rotation);

		static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
		{
			if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
			if (srcGo == null)
			{
				// A ScriptableObject or other non-scene object is copied field by field, so a list
				// or array it holds is shared with the original, whereas Unity's Instantiate
				// copies its serialized data into new collections.
				var copy = (Object)original.MemberwiseClone();
				copy.instanceId = System.Threading.Interlocked.Increment(ref nextId);
				copy.name = original.name + "(Clone)";
				return copy;
			}
			var map = new Dictionary<Object, Object>();
			var root = GameObject.CloneTree(srcGo, map);
			foreach (var pair in map)
				if (pair.Key is Component src && !(src is Transform)) CopyFields(src, (Component)pair.Value, map);
			root.name = srcGo.name + "(Clone)";
			var t = root.transform;
			if (parent != null) t.SetParent(parent, false);
			if (worldStays)
			{
				t.position = srcGo.transform.position;
				t.rotation = srcGo.transform.rotation;
			}
			if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
			root.FinishBuild();
			return map[original];
		}

		// Copies what Unity would serialize: for the app's types, public or [SerializeField] fields not [NonSerialized];
		// for stand-in types (native engine state in Unity) every field. Lists and arrays become new collections;
		// references to objects inside the cloned hierarchy point to their clones.
		static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
		{
			if (src is Behaviour sb) ((Behaviour)dst).enabledField = sb.enabledField;
			var stubAsm = typeof(Object).Assembly;
			for (var t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
			{
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly && t.Assembly != stubAsm) continue;
					bool copy = t.Assembly == stubAsm || ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsNotSerialized);
					if (!copy) continue;
					f.SetValue(dst, Remap(f.GetValue(src), map));
				}
			}
		}

		static object Remap(object v, Dictionary<Object, Object> map)
		{
			if (v is Object o) return !ReferenceEquals(o, null) && map.TryGetValue(o, out var m) ? m : v;
			if (v is Array arr && !(v is string))
			{
				var copy = (Array)arr.Clone();
				if (copy.Rank == 1) for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
				return copy;
			}
			if (v != null && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
			{
				var list = (IList)Activator.CreateInstance(v.GetType());
				foreach (var item in (IList)v) list.Add(Remap(item, map));
				return list;
			}
			// A field holding an instance of a plain serializable class, or a list of such
			// instances, keeps the same instance in the clone, whereas Unity's Instantiate gives
			// the clone its own copy of that data.
			return v;
		}
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
		public static ScriptableObject CreateInstance(Type type)
		{
			var so = (ScriptableObject)Activator.CreateInstance(type, true);
			// Only a parameterless Awake is invoked, whereas Unity's CreateInstance also calls
			// OnEnable.
			var awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			awake?.Invoke(so, null);
			return so;
		}
	}

	public class UnityException : Exception
	{
		public UnityException(string message) : base(message) { }
	}

	public class MissingReferenceException : Exception
	{
		public MissingReferenceException(string message) : base(message) { }
	}
}
