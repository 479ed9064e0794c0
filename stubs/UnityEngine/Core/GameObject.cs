// Stand-in for Unity's UnityEngine.GameObject (no engine here): components, activation, tags, Find.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		static readonly List<GameObject> sceneObjects = new List<GameObject>();
		internal static IEnumerable<GameObject> SceneObjects() => sceneObjects.ToArray();

		readonly List<Component> components = new List<Component>();
		bool activeSelfField = true;
		internal bool isAsset;      // a prefab loaded from Resources: not in the scene, no lifecycle
		internal bool building;     // being cloned: no lifecycle until FinishBuild
		string tagField = "Untagged";

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, false, typeof(Transform)) { }
		public GameObject(string name, params Type[] components) : this(name, false, typeof(Transform))
		{
			foreach (var t in components) AddComponent(t);
		}
		internal GameObject(string name, bool asset, Type transformType)
		{
			this.name = name;
			isAsset = asset;
			var tr = (Transform)Activator.CreateInstance(transformType, true);
			tr.gameObjectField = this;
			components.Add(tr);
			if (!asset) sceneObjects.Add(this);
			tr.AttachAsRoot();
		}

		public Transform transform => (Transform)components[0];
		public GameObject gameObject => this;
		/// <summary>
		/// Any int is stored as the layer here, whereas Unity accepts only layers 0 to 31 and logs
		/// an error for any other value.
		/// </summary>
		public int layer { get; set; }
		/// <summary>
		/// Any tag string is accepted here, and null or empty gives "Untagged", whereas Unity
		/// throws when the tag is not defined in the project.
		/// </summary>
		public string tag { get => tagField; set => tagField = string.IsNullOrEmpty(value) ? "Untagged" : value; }
		public bool CompareTag(string tag) => tagField == tag;
		public bool activeSelf => activeSelfField;
		public bool activeInHierarchy => !destroyed && !isAsset && activeSelfField && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public void SetActive(bool value)
		{
			// On a destroyed object this call returns silently in this stub, whereas Unity throws
			// a MissingReferenceException.
			if (activeSelfField == value || destroyed) return;
			activeSelfField = value;
			SyncTree();
		}

		internal List<Component> ComponentList() => components;

		// Brings every behaviour of this object and its children in line with its active/enabled state.
		internal void SyncTree()
		{
			if (building || destroyed) return;
			foreach (var c in components.ToArray()) c.SyncState();
			foreach (var child in transform.ChildrenSnapshot()) child.gameObject.SyncTree();
		}

		// ---- components ----
		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type type)
		{
			if (destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
			if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) { Debug.LogError("AddComponent: " + type + " is not a component type"); return null; }
			if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
			foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (var rt in req.types)
					if (GetComponent(rt) == null) AddComponent(rt);
			var c = AddComponentNoLifecycle(type);
			c.SyncState();
			return c;
		}

		internal Component AddComponentNoLifecycle(Type type)
		{
			var c = (Component)Activator.CreateInstance(type, true);
			c.gameObjectField = this;
			components.Add(c);
			if (c is MonoBehaviour mb && !isAsset) EngineLoop.Register(mb);
			return c;
		}

		Component ReplaceTransform(Type type)
		{
			var old = transform;
			if (type.IsInstanceOfType(old)) return old;
			var tr = (Transform)Activator.CreateInstance(type, true);
			tr.gameObjectField = this;
			tr.TakeOver(old);
			components[0] = tr;
			old.destroyed = true;
			return tr;
		}

		internal void RemoveComponent(Component c)
		{
			if (c is MonoBehaviour mb) mb.Teardown(true);
			components.Remove(c);
			c.destroyed = true;
		}

		public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
		public Component GetComponent(Type type)
		{
			foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
			return null;
		}
		public T[] GetComponents<T>() => Collect<T>(false, true, false).ToArray();
		public T GetComponentInChildren<T>() { var l = Collect<T>(true, false, true); return l.Count > 0 ? l[0] : default; }
		public T GetComponentInChildren<T>(bool includeInactive) { var l = Collect<T>(true, includeInactive, true); return l.Count > 0 ? l[0] : default; }
		public T[] GetComponentsInChildren<T>() => Collect<T>(true, false, false).ToArray();
		public T GetComponentInParent<T>()
		{
			for (var t = transform; t != null; t = t.parent)
			{
				if (!t.gameObject.activeInHierarchy) continue;
				var c = t.gameObject.GetComponent<T>();
				if (c != null) return c;
			}
			return default;
		}

		List<T> Collect<T>(bool children, bool includeInactive, bool firstOnly) => Collect(typeof(T), children, includeInactive, firstOnly).ConvertAll(o => (T)o);
		List<object> Collect(Type type, bool children, bool includeInactive, bool firstOnly)
		{
			var list = new List<object>();
			CollectInto(type, children, includeInactive, firstOnly, list);
			return list;
		}
		void CollectInto(Type type, bool children, bool includeInactive, bool firstOnly, List<object> list)
		{
			if (children && !includeInactive && !activeInHierarchy) return;
			foreach (var c in components)
			{
				if (c.destroyed || !type.IsInstanceOfType(c)) continue;
				list.Add(c);
				if (firstOnly) return;
			}
			if (!children) return;
			foreach (var child in transform.ChildrenSnapshot())
			{
				child.gameObject.CollectInto(type, true, includeInactive, firstOnly, list);
				if (firstOnly && list.Count > 0) return;
			}
		}

		// ---- find ----
		public static GameObject Find(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			bool rooted = name.StartsWith("/");
			var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
			foreach (var go in sceneObjects)
			{
				if (go.destroyed || go.name != parts[0] || !go.activeInHierarchy) continue;
				if (rooted && go.transform.parent != null) continue;
				if (parts.Length == 1) return go;
				var t = go.transform.Find(parts[1]);
				if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
			}
			return null;
		}

		// ---- destroy / clone (used by Object) ----
		internal void DestroyTree()
		{
			var all = new List<GameObject>();
			GatherTree(all);
			foreach (var go in all)
				foreach (var c in go.components.ToArray())
					if (c is MonoBehaviour mb) mb.Teardown(false);
			foreach (var go in all)
				foreach (var c in go.components.ToArray())
					if (c is MonoBehaviour mb) mb.CallOnDestroy();
			transform.DetachForDestroy();
			foreach (var go in all)
			{
				foreach (var c in go.components) { c.destroyed = true; if (c is MonoBehaviour mb) EngineLoop.Unregister(mb); }
				go.destroyed = true;
				sceneObjects.Remove(go);
			}
		}

		internal void GatherTree(List<GameObject> into)
		{
			into.Add(this);
			foreach (var child in transform.ChildrenSnapshot()) child.gameObject.GatherTree(into);
		}

		internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
		{
			var go = new GameObject(src.name, false, src.transform.GetType());
			go.building = true;
			go.activeSelfField = src.activeSelfField;
			go.tagField = src.tagField;
			go.layer = src.layer;
			map[src] = go;
			map[src.transform] = go.transform;
			go.transform.CopyLocalFrom(src.transform);
			foreach (var c in src.components)
				if (!(c is Transform) && !c.destroyed) map[c] = go.AddComponentNoLifecycle(c.GetType());
			foreach (var child in src.transform.ChildrenSnapshot())
				CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
			return go;
		}

		internal void FinishBuild()
		{
			var all = new List<GameObject>();
			GatherTree(all);
			foreach (var go in all) go.building = false;
			SyncTree();
		}

		internal static void DestroyAllForReset()
		{
			foreach (var go in sceneObjects.ToArray())
				if (!go.destroyed && go.transform.parent == null)
				{
					try { go.DestroyTree(); } catch (Exception e) { Debug.LogException(e); }
				}
			sceneObjects.Clear();
			Transform.ClearRoots();
		}
	}
}
