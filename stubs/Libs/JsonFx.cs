// Stand-in for JsonFx.Json: JsonReader / JsonWriter with the loose object model the scripts expect,
// handing on to System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JsonFx.Json
{
	public class JsonReader
	{
		static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

		public static object Deserialize(string json)
		{
			using (var doc = JsonDocument.Parse(json))
				return Read(doc.RootElement);
		}

		public static T Deserialize<T>(string json)
		{
			if (typeof(T) == typeof(Dictionary<string, object>) || typeof(T) == typeof(object))
				return (T)Deserialize(json);
			return JsonSerializer.Deserialize<T>(json, options);
		}

		// Objects -> Dictionary<string, object>; arrays -> T[] when all items share one type, else object[];
		// numbers -> int, long or double.
		static object Read(JsonElement e)
		{
			switch (e.ValueKind)
			{
				case JsonValueKind.Object:
					var dict = new Dictionary<string, object>();
					foreach (var p in e.EnumerateObject())
						dict[p.Name] = Read(p.Value);
					return dict;
				case JsonValueKind.Array:
					var items = new List<object>();
					foreach (var item in e.EnumerateArray())
						items.Add(Read(item));
					Type type = items.Count > 0 && items[0] != null ? items[0].GetType() : null;
					foreach (var item in items)
						if (item == null || item.GetType() != type)
							type = null;
					if (type == null)
						return items.ToArray();
					var array = Array.CreateInstance(type, items.Count);
					for (int i = 0; i < items.Count; i++)
						array.SetValue(items[i], i);
					return array;
				case JsonValueKind.Number:
					if (e.TryGetInt32(out int i32)) return i32;
					if (e.TryGetInt64(out long i64)) return i64;
					return e.GetDouble();
				case JsonValueKind.String: return e.GetString();
				case JsonValueKind.True: return true;
				case JsonValueKind.False: return false;
				default: return null;
			}
		}
	}

	public class JsonWriter
	{
		static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

		public static string Serialize(object value)
		{
			using (var ms = new MemoryStream())
			{
				using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
					Write(w, value);
				return Encoding.UTF8.GetString(ms.ToArray());
			}
		}

		static void Write(Utf8JsonWriter w, object v)
		{
			switch (v)
			{
				case null: w.WriteNullValue(); break;
				case string s: w.WriteStringValue(s); break;
				case bool b: w.WriteBooleanValue(b); break;
				// Enums are written as their underlying number, whereas the JsonFx writer writes
				// an enum as its name string.
				case Enum: w.WriteNumberValue(Convert.ToInt64(v)); break;
				case double d: w.WriteNumberValue(d); break;
				case float f: w.WriteNumberValue(f); break;
				case decimal m: w.WriteNumberValue(m); break;
				case ulong u: w.WriteNumberValue(u); break;
				case sbyte or byte or short or ushort or int or uint or long: w.WriteNumberValue(Convert.ToInt64(v)); break;
				case IDictionary dict:
					w.WriteStartObject();
					foreach (DictionaryEntry entry in dict)
					{
						w.WritePropertyName(Convert.ToString(entry.Key, System.Globalization.CultureInfo.InvariantCulture));
						Write(w, entry.Value);
					}
					w.WriteEndObject();
					break;
				case IEnumerable list:
					w.WriteStartArray();
					foreach (var item in list)
						Write(w, item);
					w.WriteEndArray();
					break;
				default: JsonSerializer.Serialize(w, v, v.GetType(), options); break;
			}
		}
	}
}
