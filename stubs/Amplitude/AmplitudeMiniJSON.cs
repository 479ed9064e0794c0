// Stand-in for the Amplitude SDK's bundled JSON writer (AmplitudeNS.MiniJSON.Json): the app calls
// only Serialize, so this writes objects (dictionaries), arrays (lists), strings, numbers, bools
// and null as JSON text.
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace AmplitudeNS.MiniJSON
{
	public static class Json
	{
		public static string Serialize(object obj)
		{
			var sb = new StringBuilder();
			Write(sb, obj);
			return sb.ToString();
		}

		static void Write(StringBuilder sb, object value)
		{
			switch (value)
			{
				case null: sb.Append("null"); break;
				case string s: WriteString(sb, s); break;
				case bool b: sb.Append(b ? "true" : "false"); break;
				case char c: WriteString(sb, c.ToString()); break;
				case IDictionary dict:
					sb.Append('{');
					bool first = true;
					foreach (DictionaryEntry e in dict)
					{
						if (!first) sb.Append(',');
						first = false;
						WriteString(sb, e.Key.ToString());
						sb.Append(':');
						Write(sb, e.Value);
					}
					sb.Append('}');
					break;
				// Any IEnumerable is written as an array here; MiniJSON takes only IList and
				// writes other values as strings.
				case IEnumerable list:
					sb.Append('[');
					bool firstItem = true;
					foreach (var item in list)
					{
						if (!firstItem) sb.Append(',');
						firstItem = false;
						Write(sb, item);
					}
					sb.Append(']');
					break;
				case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); break;
				case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); break;
				case IConvertible conv when IsNumber(value):
					sb.Append(conv.ToString(CultureInfo.InvariantCulture));
					break;
				default: WriteString(sb, value.ToString()); break;
			}
		}

		static bool IsNumber(object v)
		{
			return v is sbyte || v is byte || v is short || v is ushort || v is int || v is uint
				|| v is long || v is ulong || v is decimal;
		}

		static void WriteString(StringBuilder sb, string s)
		{
			sb.Append('"');
			foreach (char c in s)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\b': sb.Append("\\b"); break;
					case '\f': sb.Append("\\f"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
						else sb.Append(c);
						break;
				}
			}
			sb.Append('"');
		}
	}
}
