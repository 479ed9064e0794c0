// Stand-in for the Spine runtime's Spine.AnimationState and TrackEntry (an animator, no renderer):
// tracks keep what is set and queued; time advances by Update (SkeletonAnimation calls it each
// frame of the engine loop), which fires an entry's keyed events as their time passes, Complete when
// it reaches its animation's end (each cycle when looping), and starts queued entries in turn.
using System;
using System.Collections.Generic;

namespace Spine
{
	public class TrackEntry
	{
		internal TrackEntry(int trackIndex, Animation animation, bool loop)
		{
			this.trackIndex = trackIndex;
			this.animation = animation;
			this.loop = loop;
		}

		internal readonly int trackIndex;
		internal readonly bool loop;
		internal float delay;          // for a queued entry: track time of the entry before it at which it starts
		float trackTime;
		float trackLast = -1;          // track time at the previous update (-1: never updated)

		public readonly Animation animation;
		public Animation Animation => animation;

		public event AnimationState.TrackEntryDelegate Complete;

		public float AnimationEnd => animation.duration;

		// The animation time at the last update, -1 before the first one.
		public float AnimationLast { get; private set; } = -1;

		public float TrackTime
		{
			get => trackTime;
			set { trackTime = value; trackLast = -1; }
		}

		public bool IsComplete => trackTime >= animation.duration;

		float AnimationTime(float t)
		{
			float d = animation.duration;
			if (loop) return d == 0 ? 0 : t % d;
			return Math.Min(t, d);
		}

		// Moves time on and reports what happened through the owning state.
		internal void Advance(float delta, AnimationState state)
		{
			float last = trackLast;
			trackTime += delta;
			trackLast = trackTime;
			float now = AnimationTime(trackTime);
			float before = last < 0 ? -1 : AnimationTime(last);

			foreach (var e in animation.events)
			{
				bool passed = now >= before
					? e.time > before && e.time <= now
					: e.time > before || e.time <= now;          // wrapped around a loop
				if (passed) state.FireEvent(this, e);
			}
			AnimationLast = now;

			float d = animation.duration;
			bool completed;
			if (loop) completed = d == 0 ? delta != 0 || last < 0 : last >= 0 && Math.Floor(trackTime / d) > Math.Floor(last / d);
			else completed = (last < d || last < 0) && trackTime >= d;
			if (completed)
			{
				Complete?.Invoke(this);
				state.FireComplete(this);
			}
		}
	}

	public class AnimationState
	{
		public delegate void TrackEntryDelegate(TrackEntry trackEntry);
		public delegate void TrackEntryEventDelegate(TrackEntry trackEntry, Event e);

		public event TrackEntryDelegate Start, End, Complete;
		public event TrackEntryEventDelegate Event;

		public float TimeScale { get; set; } = 1;

		readonly SkeletonData data;
		readonly Dictionary<int, TrackEntry> current = new Dictionary<int, TrackEntry>();
		readonly Dictionary<int, List<TrackEntry>> queued = new Dictionary<int, List<TrackEntry>>();

		public AnimationState(SkeletonData data)
		{
			this.data = data;
		}

		internal void FireEvent(TrackEntry entry, Event e) { Event?.Invoke(entry, e); }
		internal void FireComplete(TrackEntry entry) { Complete?.Invoke(entry); }

		Animation Find(string animationName)
		{
			var a = data.FindAnimation(animationName);
			if (a == null) throw new ArgumentException("Animation not found: " + animationName, nameof(animationName));
			return a;
		}

		public TrackEntry GetCurrent(int trackIndex)
		{
			return current.TryGetValue(trackIndex, out var e) ? e : null;
		}

		public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
		{
			return SetEntry(new TrackEntry(trackIndex, Find(animationName), loop));
		}

		// An empty animation (no keys, no length) replaces what the track plays.
		public TrackEntry SetEmptyAnimation(int trackIndex, float mixDuration)
		{
			return SetEntry(new TrackEntry(trackIndex, new Animation("<empty>", 0, new List<Event>()), false));
		}

		TrackEntry SetEntry(TrackEntry entry)
		{
			queued.Remove(entry.trackIndex);
			var old = GetCurrent(entry.trackIndex);
			current[entry.trackIndex] = entry;
			if (old != null) End?.Invoke(old);
			Start?.Invoke(entry);
			return entry;
		}

		// Queues an animation after the last one on the track; a delay of 0 or less counts from the
		// end of that one. On an empty track it starts at once.
		public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay)
		{
			var anim = Find(animationName);
			var last = GetCurrent(trackIndex);
			if (last == null) return SetAnimation(trackIndex, animationName, loop);
			if (queued.TryGetValue(trackIndex, out var list) && list.Count > 0) last = list[list.Count - 1];
			else queued[trackIndex] = list = new List<TrackEntry>();
			var entry = new TrackEntry(trackIndex, anim, loop);
			entry.delay = delay > 0 ? delay : Math.Max(0, last.AnimationEnd + delay);
			list.Add(entry);
			return entry;
		}

		public void ClearTrack(int trackIndex)
		{
			queued.Remove(trackIndex);
			var old = GetCurrent(trackIndex);
			if (old == null) return;
			current.Remove(trackIndex);
			End?.Invoke(old);
		}

		public void ClearTracks()
		{
			foreach (var index in new List<int>(current.Keys)) ClearTrack(index);
			queued.Clear();
		}

		public void Update(float delta)
		{
			delta *= TimeScale;
			var indices = new List<int>(current.Keys);
			indices.Sort();
			foreach (int index in indices)
			{
				var entry = GetCurrent(index);
				if (entry == null) continue;
				entry.Advance(delta, this);
				// A queued entry takes over once the current one has run for its delay.
				while (GetCurrent(index) == entry && queued.TryGetValue(index, out var list) && list.Count > 0
					&& entry.TrackTime >= list[0].delay)
				{
					var next = list[0];
					list.RemoveAt(0);
					float carry = entry.TrackTime - next.delay;
					current[index] = next;
					End?.Invoke(entry);
					Start?.Invoke(next);
					next.TrackTime = 0;
					if (carry > 0) next.Advance(carry, this);
					entry = next;
				}
			}
		}
	}
}
