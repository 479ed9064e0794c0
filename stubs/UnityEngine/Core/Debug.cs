// Stand-in for Unity's UnityEngine.Debug (no engine here): writes to the console with a level prefix and feeds
// Application.logMessageReceived.
using System;

namespace UnityEngine
{
	/// <summary>
	/// Assert is left out here, while Unity's LogType has it.
	/// </summary>
	public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

	public static class Debug
	{
		public static void Log(object message) => Write(LogType.Log, message);
		public static void LogWarning(object message) => Write(LogType.Warning, message);
		/// <summary>
		/// The context argument is ignored here, while Unity links the message to that object.
		/// </summary>
		public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
		public static void LogError(object message) => Write(LogType.Error, message);
		public static void LogError(object message, Object context) => Write(LogType.Error, message);
		public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
		public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
		public static void LogException(Exception exception) => LogException(exception, null);
		public static void LogException(Exception exception, Object context)
		{
			string text = exception == null ? "Null" : exception.GetType().FullName + ": " + exception.Message;
			Emit(LogType.Exception, text, exception?.StackTrace ?? "");
		}

		static void Write(LogType type, object message) => Emit(type, message == null ? "Null" : message.ToString(), "");

		static void Emit(LogType type, string text, string stack)
		{
			Console.WriteLine("[" + type + "] " + text);
			if (type == LogType.Exception && stack.Length > 0) Console.WriteLine(stack);
			Application.RaiseLog(text, stack, type);
		}
	}
}
