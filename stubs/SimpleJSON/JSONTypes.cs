// Stand-in for the SimpleJSON library's node kinds: JSONObject, JSONArray, JSONNumber and, internally, JSONString, JSONBool,
// JSONNull and the placeholder for a missing key (JSONLazyCreator). See JSONNode.cs for the semantics.
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SimpleJSON
{
	public class JSONObject : JSONNode
	{
		readonly Dictionary<string, JSONNode> map = new Dictionary<string, JSONNode>();
		readonly List<string> order = new List<string>();

		public override bool IsObject { get { return true; } }
		public override int Count { get { return order.Count; } }
		public override IEnumerable<string> Keys { get { return new List<string>(order); } }

		public override JSONNode this[string key]
		{
			get
			{
				if (key == null) return new JSONLazyCreator(null, null);
				return map.TryGetValue(key, out JSONNode n) ? n : new JSONLazyCreator(this, key);
			}
			set
			{
				// A null key is ignored in this stub, unlike SimpleJSON, whose dictionary-backed
				// object throws ArgumentNullException when given a null key.
				if (key == null) return;
				if (!map.ContainsKey(key)) order.Add(key);
				map[key] = value ?? new JSONNull();
			}
		}

		public override JSONNode this[int index]
		{
			get { return index >= 0 && index < order.Count ? map[order[index]] : new JSONLazyCreator(null, null); }
			set
			{
				if (index >= 0 && index < order.Count) map[order[index]] = value ?? new JSONNull();
				else Add(value);
			}
		}

		public override void Add(string key, JSONNode item)
		{
			if (key == null) Add(item);
			else this[key] = item;
		}

		// An item without a key gets the first free numeric key.
		public override void Add(JSONNode item)
		{
			// Searching starts at the current count and steps up until a numeric key is unused;
			// SimpleJSON instead files a keyless item under a new GUID string.
			int k = order.Count;
			while (map.ContainsKey(k.ToString(CultureInfo.InvariantCulture))) k++;
			this[k.ToString(CultureInfo.InvariantCulture)] = item;
		}

		public override JSONNode Remove(string key)
		{
			if (key == null || !map.TryGetValue(key, out JSONNode n)) return null;
			map.Remove(key);
			order.Remove(key);
			return n;
		}

		public override JSONNode Remove(JSONNode node)
		{
			foreach (string k in order)
				if (ReferenceEquals(map[k], node)) return Remove(k);
			return null;
		}

		public override IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator()
		{
			// Keys are walked from a copy, so the object may change during a foreach here, unlike
			// SimpleJSON, whose enumerator runs over the live dictionary and throws if it changes.
			foreach (string k in new List<string>(order))
				if (map.TryGetValue(k, out JSONNode n)) yield return new KeyValuePair<string, JSONNode>(k, n);
		}

		internal override void Write(StringBuilder sb)
		{
			sb.Append('{');
			for (int i = 0; i < order.Count; i++)
			{
				if (i > 0) sb.Append(',');
				WriteString(sb, order[i]);
				sb.Append(':');
				map[order[i]].Write(sb);
			}
			sb.Append('}');
		}
	}

	public class JSONArray : JSONNode
	{
		readonly List<JSONNode> list = new List<JSONNode>();

		public override bool IsArray { get { return true; } }
		public override int Count { get { return list.Count; } }

		// Reading past the end gives a placeholder; writing past the end (or at -1) appends.
		public override JSONNode this[int index]
		{
			get { return index >= 0 && index < list.Count ? list[index] : new JSONLazyCreator(this, null); }
			set
			{
				if (index >= 0 && index < list.Count) list[index] = value ?? new JSONNull();
				else Add(value);
			}
		}

		public override JSONNode this[string key]
		{
			get { return new JSONLazyCreator(this, null); }
			set { Add(value); }
		}

		public override void Add(string key, JSONNode item) { Add(item); }
		public override void Add(JSONNode item) { list.Add(item ?? new JSONNull()); }

		public override JSONNode Remove(JSONNode node)
		{
			int i = list.FindIndex(n => ReferenceEquals(n, node));
			// A node not held by the array gives null in this stub, while SimpleJSON returns the
			// given node whether or not it was removed.
			if (i < 0) return null;
			list.RemoveAt(i);
			return node;
		}

		public override IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator()
		{
			foreach (JSONNode n in list.ToArray()) yield return new KeyValuePair<string, JSONNode>("", n);
		}

		internal override void Write(StringBuilder sb)
		{
			sb.Append('[');
			for (int i = 0; i < list.Count; i++)
			{
				if (i > 0) sb.Append(',');
				list[i].Write(sb);
			}
			sb.Append(']');
		}
	}

	internal sealed class JSONString : JSONNode
	{
		readonly string data;
		public JSONString(string s) { data = s ?? ""; }
		public override bool IsString { get { return true; } }
		public override string Value { get { return data; } }
		internal override void Write(StringBuilder sb) { WriteString(sb, data); }
	}

	public class JSONNumber : JSONNode
	{
		readonly double d;
		readonly long l;
		readonly bool exact;   // integral and held exactly in l (timestamps in ticks don't fit a double)

		public JSONNumber(double v) { d = v; }
		internal JSONNumber(long v, bool isExact) { l = v; d = v; exact = isExact; }

		public override bool IsNumber { get { return true; } }

		public override string Value
		{
			get { return exact ? l.ToString(CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture); }
		}

		internal override double Number { get { return d; } }

		internal override bool TryGetLong(out long v)
		{
			v = l;
			return exact;
		}

		public override bool AsBool { get { return d != 0; } }
		internal override void Write(StringBuilder sb) { sb.Append(Value); }
	}

	internal sealed class JSONBool : JSONNode
	{
		readonly bool data;
		public JSONBool(bool b) { data = b; }
		public override bool IsBoolean { get { return true; } }
		public override string Value { get { return data ? "true" : "false"; } }
		public override bool AsBool { get { return data; } }
		internal override void Write(StringBuilder sb) { sb.Append(Value); }
	}

	internal sealed class JSONNull : JSONNode
	{
		public override bool IsNull { get { return true; } }
		public override string Value { get { return "null"; } }
		internal override bool Nullish { get { return true; } }
		public override bool AsBool { get { return false; } }
		internal override void Write(StringBuilder sb) { sb.Append("null"); }
	}

	// The node a missing key (or an index past the end) reads as. It is == null and reads as "", 0 or false;
	// writing into it creates the key in its parent (an object for string keys and Add(key, x), an array for
	// Add(x)), after which further reads and writes go to the created node.
	internal sealed class JSONLazyCreator : JSONNode
	{
		readonly JSONNode parent;  // null when detached (read from a leaf): writes then go nowhere
		readonly string key;       // null: the parent is an array and the created node is appended
		JSONNode made;

		public JSONLazyCreator(JSONNode parent, string key)
		{
			this.parent = parent;
			this.key = key;
		}

		JSONNode Make(JSONNode node)
		{
			if (made is object) return made;
			made = node;
			if (parent is object)
			{
				if (key != null) parent[key] = node;
				else parent.Add(node);
			}
			return made;
		}

		internal override bool Nullish { get { return true; } }
		/// <summary>
		/// Reading this adds nothing to the parent in this stub, unlike SimpleJSON, where reading
		/// AsBool on a missing key stores false under that key.
		/// </summary>
		public override bool AsBool { get { return false; } }
		public override int Count { get { return made is object ? made.Count : 0; } }
		public override IEnumerable<string> Keys { get { return made is object ? made.Keys : base.Keys; } }
		public override JSONArray AsArray { get { return Make(new JSONArray()) as JSONArray; } }
		public override JSONObject AsObject { get { return Make(new JSONObject()) as JSONObject; } }

		public override JSONNode this[string k]
		{
			get { return made is object ? made[k] : new JSONLazyCreator(this, k); }
			set { Make(new JSONObject())[k] = value; }
		}

		public override JSONNode this[int index]
		{
			get { return made is object ? made[index] : new JSONLazyCreator(this, null); }
			set { Make(new JSONArray())[index] = value; }
		}

		public override void Add(string k, JSONNode item) { Make(new JSONObject()).Add(k, item); }
		public override void Add(JSONNode item) { Make(new JSONArray()).Add(item); }
		public override JSONNode Remove(string k) { return made is object ? made.Remove(k) : null; }
		public override JSONNode Remove(JSONNode node) { return made is object ? made.Remove(node) : null; }

		public override IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator()
		{
			return made is object ? made.GetEnumerator() : base.GetEnumerator();
		}

		internal override void Write(StringBuilder sb)
		{
			if (made is object) made.Write(sb);
			else sb.Append("null");
		}
	}
}
