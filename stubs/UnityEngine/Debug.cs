// Stand-in for UnityEngine.Debug: writes to the console and raises Application.logMessageReceived.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		/// <summary>Set by a test to keep the console quiet; the log still reaches Application.logMessageReceived.</summary>
		public static bool WriteToConsole = true;

		public static bool isDebugBuild { get { return true; } }

		static void Write(object message, string stackTrace, LogType type)
		{
			string text = message == null ? "Null" : message.ToString();
			if (WriteToConsole)
				Console.WriteLine((type == LogType.Log ? "" : type + ": ") + text + (stackTrace.Length > 0 ? "\n" + stackTrace : ""));
			Application.Log(text, stackTrace, type);
		}

		public static void Log(object message) { Write(message, "", LogType.Log); }
		public static void LogWarning(object message) { Write(message, "", LogType.Warning); }
		public static void LogWarning(object message, Object context) { Write(message, "", LogType.Warning); }
		public static void LogError(object message) { Write(message, "", LogType.Error); }
		public static void LogError(object message, Object context) { Write(message, "", LogType.Error); }
		public static void LogException(Exception exception) { Write(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception); }

		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
		public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
	}
}
