// Stand-in for the Spine runtime's JSON skeleton reader: reads the parts of a Spine skeleton JSON
// that the app looks at (bones, slots, skins with their bounding boxes, events, and each
// animation's name, length and keyed events), scaling positions by the given scale.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Spine
{
	internal static class SkeletonJsonReader
	{
		public static SkeletonData Read(string json, float scale)
		{
			using (var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
			{
				var root = doc.RootElement;
				var data = new SkeletonData();

				if (root.TryGetProperty("bones", out var bones) && bones.ValueKind == JsonValueKind.Array)
				{
					foreach (var b in bones.EnumerateArray())
					{
						var bd = new BoneData
						{
							Name = Str(b, "name"),
							x = Num(b, "x", 0) * scale,
							y = Num(b, "y", 0) * scale,
							scaleX = Num(b, "scaleX", 1),
						};
						string parent = Str(b, "parent");
						// An unknown parent name leaves Parent null in this stub, unlike the Spine
						// runtime, which throws when a bone's parent is not found.
						if (parent != null) bd.Parent = data.bones.Find(p => p.Name == parent);
						data.bones.Add(bd);
					}
				}

				if (root.TryGetProperty("slots", out var slots) && slots.ValueKind == JsonValueKind.Array)
				{
					foreach (var s in slots.EnumerateArray())
					{
						// A slot naming an unknown bone gets a null BoneData here, where the Spine
						// runtime throws instead.
						string bone = Str(s, "bone");
						data.slots.Add(new SlotData
						{
							index = data.slots.Count,
							Name = Str(s, "name"),
							BoneData = data.bones.Find(b => b.Name == bone),
							attachmentName = Str(s, "attachment"),
						});
					}
				}

				if (root.TryGetProperty("skins", out var skins))
				{
					if (skins.ValueKind == JsonValueKind.Array)          // newer format: [{name, attachments}]
					{
						foreach (var sk in skins.EnumerateArray())
							if (sk.TryGetProperty("attachments", out var atts))
								data.Skins.Add(ReadSkin(Str(sk, "name"), atts, data, scale));
					}
					else if (skins.ValueKind == JsonValueKind.Object)    // older format: {skinName: {slot: {...}}}
					{
						foreach (var sk in skins.EnumerateObject())
							data.Skins.Add(ReadSkin(sk.Name, sk.Value, data, scale));
					}
				}

				if (root.TryGetProperty("events", out var events) && events.ValueKind == JsonValueKind.Object)
				{
					foreach (var e in events.EnumerateObject())
					{
						data.Events.Add(new EventData
						{
							Name = e.Name,
							Int = (int)Num(e.Value, "int", 0),
							String = Str(e.Value, "string"),
							AudioPath = Str(e.Value, "audio"),
							Volume = Num(e.Value, "volume", 1),
						});
					}
				}

				if (root.TryGetProperty("animations", out var anims) && anims.ValueKind == JsonValueKind.Object)
				{
					foreach (var a in anims.EnumerateObject())
					{
						var keyed = new List<Event>();
						if (a.Value.ValueKind == JsonValueKind.Object && a.Value.TryGetProperty("events", out var evKeys)
							&& evKeys.ValueKind == JsonValueKind.Array)
						{
							foreach (var k in evKeys.EnumerateArray())
							{
								var ed = data.FindEvent(Str(k, "name"));
								// A key naming an event not declared under "events" is skipped in
								// this stub, while the Spine runtime throws for an unknown event.
								if (ed != null) keyed.Add(new Event(ed, Num(k, "time", 0)));
							}
							keyed.Sort((p, q) => p.time.CompareTo(q.time));
						}
						data.Animations.Add(new Animation(a.Name, MaxTime(a.Value), keyed));
					}
				}
				return data;
			}
		}

		static Skin ReadSkin(string name, JsonElement slotsMap, SkeletonData data, float scale)
		{
			var skin = new Skin(name);
			if (slotsMap.ValueKind != JsonValueKind.Object) return skin;
			foreach (var slotEntry in slotsMap.EnumerateObject())
			{
				var slot = data.slots.Find(s => s.Name == slotEntry.Name);
				if (slot == null || slotEntry.Value.ValueKind != JsonValueKind.Object) continue;
				foreach (var att in slotEntry.Value.EnumerateObject())
				{
					string type = Str(att.Value, "type") ?? "region";
					if (type == "boundingbox")
						skin.Add(slot.index, new BoundingBoxAttachment(att.Name, ReadVertices(att.Value, scale)));
					else
						skin.Add(slot.index, new Attachment(att.Name));
				}
			}
			return skin;
		}

		// Plain "vertices" are x,y pairs; weighted ones list, per vertex, a bone count and then
		// (bone, x, y, weight) for each bone: the first bone's position is taken.
		static float[] ReadVertices(JsonElement att, float scale)
		{
			if (!att.TryGetProperty("vertices", out var v) || v.ValueKind != JsonValueKind.Array) return new float[0];
			var raw = new List<float>();
			foreach (var n in v.EnumerateArray()) raw.Add(n.ValueKind == JsonValueKind.Number ? n.GetSingle() : 0);
			int count = (int)Num(att, "vertexCount", raw.Count / 2);
			var result = new float[count * 2];
			if (raw.Count == count * 2)
			{
				for (int i = 0; i < result.Length; i++) result[i] = raw[i] * scale;
				return result;
			}
			int at = 0;
			for (int i = 0; i < count && at < raw.Count; i++)
			{
				int bonesHere = (int)raw[at];
				if (at + 3 < raw.Count) { result[i * 2] = raw[at + 2] * scale; result[i * 2 + 1] = raw[at + 3] * scale; }
				at += 1 + bonesHere * 4;
			}
			return result;
		}

		// An animation lasts until its last key: the largest "time" found anywhere in its timelines.
		static float MaxTime(JsonElement e)
		{
			float max = 0;
			switch (e.ValueKind)
			{
				case JsonValueKind.Object:
					foreach (var p in e.EnumerateObject())
					{
						if (p.Name == "time" && p.Value.ValueKind == JsonValueKind.Number) max = Math.Max(max, p.Value.GetSingle());
						else max = Math.Max(max, MaxTime(p.Value));
					}
					break;
				case JsonValueKind.Array:
					foreach (var item in e.EnumerateArray()) max = Math.Max(max, MaxTime(item));
					break;
			}
			return max;
		}

		static string Str(JsonElement e, string name)
		{
			return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
				? v.GetString() : null;
		}

		static float Num(JsonElement e, string name, float fallback)
		{
			return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
				? v.GetSingle() : fallback;
		}
	}
}
