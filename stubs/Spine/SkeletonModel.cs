// Stand-in for the Spine runtime's skeleton model (namespace Spine: SkeletonData, Skeleton, Bone,
// Slot, Skin, attachments, events, ExposedList): no renderer here; the data is read from the
// skeleton JSON the app hands over (bones, slots, skins, events, and each animation's name and
// length), so what the app looks up is what that JSON names.
using System.Collections;
using System.Collections.Generic;

namespace Spine
{
	// A list whose backing array the app reads directly (Items) next to Count.
	public class ExposedList<T> : IEnumerable<T>
	{
		readonly List<T> list = new List<T>();
		T[] items;

		public int Count => list.Count;
		public T[] Items => items ?? (items = list.ToArray());

		internal void Add(T item) { list.Add(item); items = null; }

		public IEnumerator<T> GetEnumerator() => list.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
	}

	public class BoneData
	{
		public string Name { get; internal set; }
		public BoneData Parent { get; internal set; }
		public float x, y, scaleX = 1;
		public float ScaleX => scaleX;
	}

	public class SlotData
	{
		internal int index;
		public int Index => index;
		internal string attachmentName;
		public string Name { get; internal set; }
		public BoneData BoneData { get; internal set; }
	}

	public class EventData
	{
		public string Name { get; internal set; }
		public int Int { get; internal set; }
		public string String { get; internal set; }
		public string AudioPath { get; internal set; }
		public float Volume { get; internal set; } = 1;
	}

	public class Event
	{
		internal Event(EventData data, float time) { Data = data; this.time = time; }
		internal readonly float time;
		public EventData Data { get; }
	}

	public class Attachment
	{
		internal Attachment(string name) { Name = name; }
		public string Name { get; }
	}

	public class BoundingBoxAttachment : Attachment
	{
		internal BoundingBoxAttachment(string name, float[] vertices) : base(name) { this.vertices = vertices; }
		// x,y pairs in the slot's bone space, already multiplied by the data's scale.
		internal readonly float[] vertices;
	}

	public class Skin
	{
		internal Skin(string name) { Name = name; }
		public string Name { get; }

		readonly List<KeyValuePair<int, Attachment>> attachments = new List<KeyValuePair<int, Attachment>>();

		internal void Add(int slotIndex, Attachment attachment)
		{
			attachments.Add(new KeyValuePair<int, Attachment>(slotIndex, attachment));
		}

		public void FindNamesForSlot(int slotIndex, List<string> names)
		{
			foreach (var kv in attachments)
				if (kv.Key == slotIndex) names.Add(kv.Value.Name);
		}

		public Attachment GetAttachment(int slotIndex, string name)
		{
			foreach (var kv in attachments)
				if (kv.Key == slotIndex && kv.Value.Name == name) return kv.Value;
			return null;
		}
	}

	public class Animation
	{
		internal Animation(string name, float duration, List<Event> events)
		{
			this.name = name;
			this.duration = duration;
			this.events = events;
		}

		public readonly string name;
		internal readonly float duration;
		// Keyed events, in time order.
		internal readonly List<Event> events;
		public string Name => name;
	}

	public class SkeletonData
	{
		internal readonly List<BoneData> bones = new List<BoneData>();
		internal readonly List<SlotData> slots = new List<SlotData>();

		public ExposedList<Skin> Skins { get; } = new ExposedList<Skin>();
		public ExposedList<EventData> Events { get; } = new ExposedList<EventData>();
		public ExposedList<Animation> Animations { get; } = new ExposedList<Animation>();

		internal Animation FindAnimation(string name)
		{
			foreach (var a in Animations) if (a.name == name) return a;
			return null;
		}

		internal EventData FindEvent(string name)
		{
			foreach (var e in Events) if (e.Name == name) return e;
			return null;
		}
	}

	public class Bone
	{
		internal Bone(BoneData data) { Data = data; }
		public BoneData Data { get; }
	}

	public class Slot
	{
		internal Slot(SlotData data, Bone bone) { this.data = data; this.bone = bone; }
		public readonly SlotData data;
		internal readonly Bone bone;
		public SlotData Data => data;
	}

	// A skeleton instance in its setup pose (nothing is posed or drawn here).
	public class Skeleton
	{
		readonly List<Bone> bones = new List<Bone>();

		public Skeleton(SkeletonData data)
		{
			Data = data;
			var byData = new Dictionary<BoneData, Bone>();
			foreach (var bd in data.bones) { var b = new Bone(bd); bones.Add(b); byData[bd] = b; }
			foreach (var sd in data.slots)
			{
				Bone bone = null;
				if (sd.BoneData != null) byData.TryGetValue(sd.BoneData, out bone);
				var slot = new Slot(sd, bone);
				Slots.Add(slot);
				DrawOrder.Add(slot);
			}
		}

		public SkeletonData Data { get; }
		public ExposedList<Slot> Slots { get; } = new ExposedList<Slot>();
		public ExposedList<Slot> DrawOrder { get; } = new ExposedList<Slot>();

		public Bone FindBone(string boneName)
		{
			foreach (var b in bones) if (b.Data.Name == boneName) return b;
			return null;
		}

		public Slot FindSlot(string slotName)
		{
			foreach (var s in Slots) if (s.data.Name == slotName) return s;
			return null;
		}
	}
}
