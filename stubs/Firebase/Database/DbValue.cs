// Stand-in helper for Firebase Realtime Database's data model (no server here): how values are stored in the
// in-memory tree. A node is a Dictionary<string, object> of children (never empty) or a leaf: string, long,
// double, bool. Absent is null. Numbers that are whole read back as long, like the real database's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Firebase.Database
{
    /// <summary>
    /// Converts what the app sets, or parsed JSON, into tree nodes. Turns nodes back into Value
    /// objects or JSON text. Also supplies the key order and query-value order that DbStore and
    /// DataSnapshot sort by.
    /// </summary>
    internal static class DbValue
    {
        // Turns what the app sets (numbers, strings, bools, dictionaries, lists, null) into a node.
        internal static object FromObject(object value)
        {
            switch (value)
            {
                case null: return null;
                case string s: return s;
                case bool b: return b;
                case char c: return c.ToString();
                case Enum e: return Convert.ToInt64(e, CultureInfo.InvariantCulture);
                case sbyte _: case byte _: case short _: case ushort _: case int _: case uint _: case long _:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case ulong u: return u <= long.MaxValue ? (object)(long)u : Number((double)u);
                case float f: return Number(f);
                case double d: return Number(d);
                case decimal m: return Number((double)m);
                case IDictionary dict:
                {
                    var node = new Dictionary<string, object>();
                    foreach (DictionaryEntry entry in dict)
                    {
                        object child = FromObject(entry.Value);
                        if (child != null)
                            node[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)] = child;
                    }
                    return node.Count > 0 ? node : null;
                }
                case IEnumerable list:
                {
                    var node = new Dictionary<string, object>();
                    int index = 0;
                    foreach (object item in list)
                    {
                        object child = FromObject(item);
                        if (child != null)
                            node[index.ToString(CultureInfo.InvariantCulture)] = child;
                        index++;
                    }
                    return node.Count > 0 ? node : null;
                }
                default:
                    throw new ArgumentException("The database cannot store a value of type " + value.GetType().FullName);
            }
        }

        static object Number(double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d))
                throw new ArgumentException("The database cannot store " + d);
            if (Math.Floor(d) == d && d >= long.MinValue && d < long.MaxValue)
                return (long)d;
            return d;
        }

        // What DataSnapshot.Value shows: objects as Dictionary<string, object>, array-like objects (keys 0..n
        // with few gaps) as List<object>, leaves as they are.
        internal static object ToValue(object node)
        {
            if (!(node is Dictionary<string, object> dict))
                return node;
            if (IsArrayLike(dict, out int max))
            {
                var list = new List<object>(new object[max + 1]);
                foreach (var pair in dict)
                    list[int.Parse(pair.Key, CultureInfo.InvariantCulture)] = ToValue(pair.Value);
                return list;
            }
            var result = new Dictionary<string, object>();
            foreach (string key in SortedKeys(dict))
                result[key] = ToValue(dict[key]);
            return result;
        }

        static bool IsArrayLike(Dictionary<string, object> dict, out int max)
        {
            max = -1;
            foreach (string key in dict.Keys)
            {
                if (!IsIntKey(key, out int index) || index < 0)
                    return false;
                max = Math.Max(max, index);
            }
            return max < 2 * dict.Count;
        }

        internal static object Clone(object node)
        {
            if (!(node is Dictionary<string, object> dict))
                return node;
            var copy = new Dictionary<string, object>(dict.Count);
            foreach (var pair in dict)
                copy[pair.Key] = Clone(pair.Value);
            return copy;
        }

        internal static bool DeepEquals(object a, object b)
        {
            if (a is Dictionary<string, object> da && b is Dictionary<string, object> db)
            {
                if (da.Count != db.Count)
                    return false;
                foreach (var pair in da)
                    if (!db.TryGetValue(pair.Key, out object other) || !DeepEquals(pair.Value, other))
                        return false;
                return true;
            }
            return Equals(a, b);
        }

        // Children are listed by key: keys that are 32-bit integers first, by number, then the others by text.
        internal static List<string> SortedKeys(Dictionary<string, object> dict)
        {
            var keys = new List<string>(dict.Keys);
            keys.Sort(CompareKeys);
            return keys;
        }

        internal static int CompareKeys(string a, string b)
        {
            bool ai = IsIntKey(a, out int na), bi = IsIntKey(b, out int nb);
            if (ai && bi)
                return na.CompareTo(nb);
            if (ai != bi)
                return ai ? -1 : 1;
            return string.CompareOrdinal(a, b);
        }

        static bool IsIntKey(string key, out int number)
        {
            number = 0;
            if (!int.TryParse(key, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number))
                return false;
            return number.ToString(CultureInfo.InvariantCulture) == key;
        }

        // Order of values in a query: absent, false, true, numbers, strings, objects.
        internal static int CompareOrderValues(object a, object b)
        {
            int ra = Rank(a), rb = Rank(b);
            if (ra != rb)
                return ra.CompareTo(rb);
            switch (ra)
            {
                case 3:
                    if (a is long la && b is long lb)
                        return la.CompareTo(lb);
                    return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
                case 4:
                    return string.CompareOrdinal((string)a, (string)b);
                default:
                    return 0;
            }
        }

        static int Rank(object v)
        {
            switch (v)
            {
                case null: return 0;
                case bool b: return b ? 2 : 1;
                case long _: case double _: return 3;
                case string _: return 4;
                default: return 5;
            }
        }

        internal static object FromJson(string json)
        {
            using (JsonDocument doc = JsonDocument.Parse(json))
                return FromJson(doc.RootElement);
        }

        static object FromJson(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number:
                    return e.TryGetInt64(out long l) ? (object)l : Number(e.GetDouble());
                case JsonValueKind.Object:
                {
                    var node = new Dictionary<string, object>();
                    foreach (JsonProperty p in e.EnumerateObject())
                    {
                        object child = FromJson(p.Value);
                        if (child != null)
                            node[p.Name] = child;
                    }
                    return node.Count > 0 ? node : null;
                }
                case JsonValueKind.Array:
                {
                    var node = new Dictionary<string, object>();
                    int index = 0;
                    foreach (JsonElement item in e.EnumerateArray())
                    {
                        object child = FromJson(item);
                        if (child != null)
                            node[index.ToString(CultureInfo.InvariantCulture)] = child;
                        index++;
                    }
                    return node.Count > 0 ? node : null;
                }
                default:
                    return null;
            }
        }

        internal static string ToJson(object node)
        {
            if (node == null)
                return null;
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                    Write(writer, ToValue(node));
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        static void Write(Utf8JsonWriter w, object value)
        {
            switch (value)
            {
                case null: w.WriteNullValue(); break;
                case string s: w.WriteStringValue(s); break;
                case bool b: w.WriteBooleanValue(b); break;
                case long l: w.WriteNumberValue(l); break;
                case double d: w.WriteNumberValue(d); break;
                case List<object> list:
                    w.WriteStartArray();
                    foreach (object item in list)
                        Write(w, item);
                    w.WriteEndArray();
                    break;
                case Dictionary<string, object> dict:
                    w.WriteStartObject();
                    foreach (var pair in dict)
                    {
                        w.WritePropertyName(pair.Key);
                        Write(w, pair.Value);
                    }
                    w.WriteEndObject();
                    break;
            }
        }

        internal static string[] SplitPath(string path)
        {
            return (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
