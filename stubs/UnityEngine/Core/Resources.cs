// Stand-in for Unity's UnityEngine.Resources and TextAsset (no asset database here): text assets are read from
// the folder in UNITY_RESOURCES_PATH (else <app folder>/Resources); art asked for by type is a blank placeholder,
// a prefab is a GameObject with the components its file lists, kept out of the scene until instantiated.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		readonly byte[] data;
		internal TextAsset(byte[] bytes) { data = bytes; }
		public string text => Encoding.UTF8.GetString(data);
		public byte[] bytes => data;
		public override string ToString() => text;
	}

	public static class Resources
	{
		static readonly string[] textExtensions = { ".json", ".txt", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".md" };
		static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg" };
		static readonly string[] audioExtensions = { ".wav", ".mp3", ".ogg" };
		static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

		static string Root
		{
			get
			{
				var env = Environment.GetEnvironmentVariable("UNITY_RESOURCES_PATH");
				return string.IsNullOrEmpty(env) ? Path.Combine(AppContext.BaseDirectory, "Resources") : env;
			}
		}

		internal static void ClearCache() { lock (cache) cache.Clear(); }

		// The file for a Resources path: an exact name, or the name with any extension.
		static string FindFile(string path)
		{
			var full = Path.Combine(Root, path.Replace('\\', '/'));
			var dir = Path.GetDirectoryName(full);
			if (!Directory.Exists(dir)) return null;
			if (File.Exists(full) && Path.HasExtension(full)) return full;
			var name = Path.GetFileName(full);
			return Directory.EnumerateFiles(dir, name + ".*").Where(f => !f.EndsWith(".meta")).OrderBy(f => f).FirstOrDefault();
		}

		public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
		public static Object Load(string path) => Load(path, typeof(Object));
		public static Object Load(string path, Type type)
		{
			if (string.IsNullOrEmpty(path)) return null;
			lock (cache)
			{
				if (cache.TryGetValue((path, type), out var hit) && hit) return hit;
				var obj = Create(path, type);
				if (obj != null) { obj.name = Path.GetFileName(path); cache[(path, type)] = obj; }
				return obj;
			}
		}

		static Object Create(string path, Type type)
		{
			var file = FindFile(path);
			string ext = file == null ? "" : Path.GetExtension(file).ToLowerInvariant();
			if (type == typeof(Object))
			{
				// Without a type, the file decides what the asset is.
				if (file == null) return null;
				type = textExtensions.Contains(ext) ? typeof(TextAsset) : imageExtensions.Contains(ext) ? typeof(Texture2D)
					: audioExtensions.Contains(ext) ? typeof(AudioClip) : ext == ".prefab" ? typeof(GameObject) : ext == ".mixer" ? typeof(Audio.AudioMixer) : null;
				if (type == null) return null;
			}
			if (type == typeof(TextAsset)) return file != null ? new TextAsset(File.ReadAllBytes(file)) : null;
			if (type == typeof(GameObject)) return Prefab(Path.GetFileName(path), file == null ? new string[0] : File.ReadAllLines(file));
			if (type == typeof(Audio.AudioMixer) && ext == ".mixer") // a mixer file lists its groups' paths, one a line
				return new Audio.AudioMixer(Path.GetFileName(path), File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray());
			if (type == typeof(Texture2D) && imageExtensions.Contains(ext))
			{
				var tex = new Texture2D(2, 2);
				if (tex.LoadImage(File.ReadAllBytes(file))) return tex;
			}
			if (type == typeof(AudioClip) && audioExtensions.Contains(ext))
			{
				var clip = AudioClip.FromFileBytes(Path.GetFileName(path), File.ReadAllBytes(file), AudioType.UNKNOWN, false);
				if (clip != null) return clip;
			}
			return Placeholder(type);
		}

		// A prefab: its file lists its components, one a line, as a type name and then the assets its fields
		// refer to (Unity's serialized references) as field=Resources path, or the plain values set on its fields
		// or properties as name=value (a vector's numbers joined by commas); a line may start with a child's
		// path ("Child/Path:") to put its component on that child (UnityEngine.Transform there is its transform).
		internal static GameObject Prefab(string name, IEnumerable<string> lines)
		{
			var go = new GameObject(name, true, typeof(Transform));
			foreach (var line in lines)
			{
				var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 0) continue;
				var target = go; // "Child/Path: Type ..." puts the component on that child (made when missing)
				if (parts[0].EndsWith(":"))
				{
					foreach (var n in parts[0].TrimEnd(':').Split('/'))
					{
						var t = target.transform.Find(n);
						if (t == null) { t = new GameObject(n, true, typeof(Transform)).transform; t.SetParent(target.transform, false); }
						target = t.gameObject;
					}
					parts = parts.Skip(1).ToArray();
					if (parts.Length == 0) continue;
				}
				var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(parts[0])).FirstOrDefault(t => t != null);
				if (type == null) { Debug.LogError("Prefab " + name + ": no component type " + parts[0]); continue; }
				var c = target.AddComponent(type);
				foreach (var pair in parts.Skip(1).Select(p => p.Split('=')))
				{
					var f = type.GetField(pair[0], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					var prop = f == null ? type.GetProperty(pair[0]) : null;
					var t = f?.FieldType ?? prop.PropertyType;
					var v = typeof(Object).IsAssignableFrom(t) ? Load(pair[1], t) : Value(pair[1], t);
					if (f != null) f.SetValue(c, v); else prop.SetValue(c, v);
				}
			}
			return go;
		}

		static object Value(string s, Type t)
		{
			if (t != typeof(Vector2) && t != typeof(Vector3)) return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
			var n = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
			return t == typeof(Vector2) ? (object)new Vector2(n[0], n[1]) : new Vector3(n[0], n[1], n[2]);
		}

		// A blank object of a stand-in asset type (texture, sprite, clip, material...).
		static Object Placeholder(Type type)
		{
			if (type.IsAbstract || !typeof(Object).IsAssignableFrom(type)) return null;
			const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			var ctors = type.GetConstructors(all).OrderBy(c => c.GetParameters().Length).ToList();
			var sized = ctors.FirstOrDefault(c => c.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(int), typeof(int) }));
			if (sized != null) ctors.Insert(0, sized);
			foreach (var c in ctors)
			{
				try
				{
					var args = c.GetParameters().Select(p => p.ParameterType == typeof(int) ? (object)4 : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
					return (Object)c.Invoke(args);
				}
				catch (TargetInvocationException) { }
			}
			return (Object)RuntimeHelpers.GetUninitializedObject(type);
		}

		public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation(true);

		public static void UnloadAsset(Object assetToUnload)
		{
			lock (cache)
				foreach (var key in cache.Where(kv => ReferenceEquals(kv.Value, assetToUnload)).Select(kv => kv.Key).ToList()) cache.Remove(key);
		}
	}
}
