// Stand-in for Unity's coroutine types (no engine here): Coroutine, the yield instructions, AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public sealed class WaitForEndOfFrame : YieldInstruction { }
	public sealed class WaitForFixedUpdate : YieldInstruction { }

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current => null;
		public bool MoveNext() => keepWaiting;
		public virtual void Reset() { }
	}

	public class WaitForSecondsRealtime : CustomYieldInstruction
	{
		float until = -1f;
		public float waitTime { get; set; }
		public WaitForSecondsRealtime(float time) { waitTime = time; }
		public override bool keepWaiting
		{
			get
			{
				if (until < 0) until = Time.realtimeSinceStartup + waitTime;
				if (Time.realtimeSinceStartup < until) return true;
				until = -1f;
				return false;
			}
		}
	}

	public sealed class WaitUntil : CustomYieldInstruction
	{
		readonly Func<bool> predicate;
		public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
		public override bool keepWaiting => !predicate();
	}

	// A long-running operation; stand-ins for web requests and loads derive from it and override isDone.
	public class AsyncOperation : YieldInstruction
	{
		readonly bool done;
		public AsyncOperation() { }
		internal AsyncOperation(bool done) { this.done = done; }
		public virtual bool isDone => done;
		public virtual float progress => isDone ? 1f : 0f;
	}

	// A running coroutine: a stack of nested enumerators and what the top one waits for.
	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour owner;
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal bool finished;
		internal int resumeFrame;          // earliest frame at which a plain wait may resume
		internal Func<bool> ready;         // null: resume at resumeFrame
		internal int endOfFrame = -1;      // >= 0: resume at the end of that frame

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			stack.Push(routine);
		}


		internal void Stop()
		{
			finished = true;
			stack.Clear();
			owner?.coroutines.Remove(this);
		}

		internal bool CanResume(int frame) => !finished && endOfFrame < 0 && frame >= resumeFrame && (ready == null || ready());

		// Runs until the next wait (or the end).
		internal void Step()
		{
			ready = null;
			endOfFrame = -1;
			while (!finished)
			{
				if (stack.Count == 0) { Stop(); return; }
				var top = stack.Peek();
				bool more;
				try { more = top.MoveNext(); }
				catch (Exception e) { Debug.LogException(e, owner); Stop(); return; }
				if (finished) return;
				if (!more) { stack.Pop(); continue; }
				object y = top.Current;
				int next = Time.frameCount + 1;
				switch (y)
				{
					case null: resumeFrame = next; return;
					case IEnumerator nested: stack.Push(nested); continue;
					case WaitForSeconds w: { float until = Time.time + w.seconds; resumeFrame = next; ready = () => Time.time >= until; return; }
					case WaitForEndOfFrame _: endOfFrame = EngineLoop.InEndOfFrame ? next : Time.frameCount; return;
					case Coroutine c: resumeFrame = next; ready = () => c.finished; return;
					case AsyncOperation op: resumeFrame = next; ready = () => op.isDone; return;
					default: resumeFrame = next; return;
				}
			}
		}
	}
}
