using System;
using System.Collections;
using UnityEngine;

namespace Cyvibex.Utils
{
    public static class CoroutineUtils
    {
        /// <summary>
        /// Runs the coroutine on owner and then calls done with the exception it threw, or null
        /// when it ran to its end. Nested IEnumerators run inside it, so their exceptions count too.
        /// </summary>
        public static Coroutine StartThrowingCoroutine(MonoBehaviour owner, IEnumerator routine, Action<Exception> done)
        {
            return owner.StartCoroutine(RunThrowing(routine, done));
        }

        static IEnumerator RunThrowing(IEnumerator routine, Action<Exception> done)
        {
            var stack = new System.Collections.Generic.Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                object current;
                try
                {
                    if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                    current = stack.Peek().Current;
                }
                catch (Exception e)
                {
                    done?.Invoke(e);
                    yield break;
                }
                if (current is IEnumerator nested) stack.Push(nested);
                else yield return current;
            }
            done?.Invoke(null);
        }
    }
}
