// Stand-in for the Firebase SDK's Firebase.Extensions.TaskExtension: runs a task's continuation on the main
// thread, i.e. during the next frame of UnityEngine.EngineLoop (through EngineLoop.Post).
using System;
using System.Threading.Tasks;

namespace Firebase.Extensions
{
    public static class TaskExtension
    {
        public static Task ContinueWithOnMainThread(this Task task, Action<Task> continuation)
        {
            return OnMainThread<bool>(task, () => { continuation(task); return true; });
        }

        public static Task ContinueWithOnMainThread<T>(this Task<T> task, Action<Task<T>> continuation)
        {
            return OnMainThread<bool>(task, () => { continuation(task); return true; });
        }

        public static Task<TResult> ContinueWithOnMainThread<TResult>(this Task task, Func<Task, TResult> continuation)
        {
            return OnMainThread(task, () => continuation(task));
        }

        public static Task<TResult> ContinueWithOnMainThread<T, TResult>(this Task<T> task, Func<Task<T>, TResult> continuation)
        {
            return OnMainThread(task, () => continuation(task));
        }

        // When the task ends (at once for the stand-ins' tasks, which complete synchronously), the body is
        // posted to the frame loop; the returned task ends with the body's result or exception.
        static Task<TResult> OnMainThread<TResult>(Task task, Func<TResult> body)
        {
            var done = new TaskCompletionSource<TResult>();
            task.ContinueWith(_ => UnityEngine.EngineLoop.Post(() =>
            {
                try
                {
                    done.SetResult(body());
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("[Firebase] a main-thread continuation threw: " + e);
                    done.SetException(e);
                }
            }), TaskContinuationOptions.ExecuteSynchronously);
            return done.Task;
        }
    }
}
