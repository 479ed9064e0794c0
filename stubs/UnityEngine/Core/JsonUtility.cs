// Stand-in for Unity's UnityEngine.JsonUtility (no engine here): writes the public and [SerializeField] fields of
// an object as JSON, recursively, through System.Text.Json's writer.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
	public static class JsonUtility
	{
		public static string ToJson(object obj) => ToJson(obj, false);
		public static string ToJson(object obj, bool prettyPrint)
		{
			if (obj == null) return "";
			using (var ms = new MemoryStream())
			{
				using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint }))
					WriteObject(w, obj);
				return System.Text.Encoding.UTF8.GetString(ms.ToArray());
			}
		}

		static void WriteObject(Utf8JsonWriter w, object obj)
		{
			w.WriteStartObject();
			// Private [SerializeField] fields declared in a base class are not returned by this
			// reflection call, so they are left out here, whereas Unity writes them.
			foreach (var f in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				if (!(f.IsPublic || f.IsDefined(typeof(SerializeField), true)) || f.IsNotSerialized || f.IsInitOnly) continue;
				w.WritePropertyName(f.Name);
				WriteValue(w, f.GetValue(obj));
			}
			w.WriteEndObject();
		}

		static void WriteValue(Utf8JsonWriter w, object v)
		{
			switch (v)
			{
				case null: w.WriteStartObject(); w.WriteEndObject(); break;   // Unity writes an empty object for a null class
				case string s: w.WriteStringValue(s); break;
				case bool b: w.WriteBooleanValue(b); break;
				case Enum e: w.WriteNumberValue(Convert.ToInt64(e)); break;
				case float f: w.WriteNumberValue(f); break;
				case double d: w.WriteNumberValue(d); break;
				case int or long or short or byte or sbyte or ushort or uint: w.WriteNumberValue(Convert.ToInt64(v)); break;
				case ulong ul: w.WriteNumberValue(ul); break;
				case decimal m: w.WriteNumberValue(m); break;
				case Object uo: w.WriteStartObject(); w.WriteNumber("instanceID", uo.GetInstanceID()); w.WriteEndObject(); break;
				case IList list:
					w.WriteStartArray();
					foreach (var item in list) WriteValue(w, item);
					w.WriteEndArray();
					break;
				default: WriteObject(w, v); break;
			}
		}
	}
}
