using System;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Replacement for the usual UnityEngine.Debug class. Writes logs with the format "H:M:S (Line): FileName.MethodName() => Debug Log Message" which is easier to trace back and more readable.
/// </summary>
public static class Debug
{
	//Public Settings; This library overrides the Log, LogWarning and LogError functions with it's own format instead of Unity's. These settings modify the logging style and the output.
	private static bool m_MilitaryTime = false; //Set to true for 24 hour time, false for 12 hour time.
	private static bool m_ShowTime = true; //Include a timestamp in log lines or not?
	private static bool m_ShowFile = true; //Option to include the File name where Debug class was called. (i.e. AnimationManager)
	private static bool m_ShowMethod = true; //Option to include the Method name where Debug class was called. This should be the method name the line appears in. (I.E. Awake())
	private static bool m_ShowLine = true; //Option to include the Line number where the Debug Log called. This correlates to the line number in the File displayed in the debug line, so you can easily click the debug line and go directly to where the debug line is.
	private static bool m_LogsEnabled = true; //Flag used to enable or disable all of this libraries' debug lines throughout the entire program.

	//Getters and Setters
	public static bool ShowTime { set { m_ShowTime = value; } }
	public static bool ShowFile { set { m_ShowFile = value; } }
	public static bool ShowMethod { set { m_ShowMethod = value; } }
	public static bool ShowLine { set { m_ShowLine = value; } }
	public static bool isDebugBuild{ get { return UnityEngine.Debug.isDebugBuild; } }

	// Changed methods down below
	public static void Assert(bool condition)
	{
		if (!m_LogsEnabled)
			return;
	}

	public static void DrawLine(Vector3 start, Vector3 end, Color color)
	{
		// Drawing is also turned off by the logs flag.
		if (!m_LogsEnabled)
			return;
		UnityEngine.Debug.DrawLine(start, end, color);
	}

	public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
	{
		if (!m_LogsEnabled)
			return;
		UnityEngine.Debug.DrawLine(start, end, color, duration);
	}

	public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration)
	{
		if (!m_LogsEnabled)
			return;
		UnityEngine.Debug.DrawRay(start, dir, color, duration);
	}

	public static void Log(object message)
	{
		if (!m_LogsEnabled)
			return;
		formatMessage(message);
	}

	public static void LogError(object message)
	{
		if (!m_LogsEnabled)
			return;
		formatMessage(message, false, true);
	}

	public static void LogError(object message, UnityEngine.Object context)
	{
		if (!m_LogsEnabled)
			return;
		// Overloads that take a context go straight to Unity and skip the custom format.
		UnityEngine.Debug.LogError(message, context);
	}

	public static void LogException(Exception exception)
	{
		if (!m_LogsEnabled)
			return;
		UnityEngine.Debug.LogException(exception);
	}

	public static void LogWarning(object message)
	{
		if (!m_LogsEnabled)
			return;
		formatMessage(message, true);
	}

	public static void LogWarning(object message, UnityEngine.Object context)
	{
		if (!m_LogsEnabled)
			return;
		UnityEngine.Debug.LogWarning(message, context);
	}

	private static void WriteToLog(string time, int line, string fileName, string methodName, object message, bool isWarning, bool isError)
	{
		//******Add Debug line info here.* Option of: Time, File, Method, Line
		string outMessage = "";

		if (!string.IsNullOrEmpty(time) && m_ShowTime)
		{
			outMessage += time;
		}

		// The line is 0 when no debug symbols are found and -1 on failure, and both are left out.
		if (line > 0 && m_ShowLine)
		{
			outMessage += " (" + line + ")";
		}

		if (!string.IsNullOrEmpty(fileName) && m_ShowFile)
		{
			if (line > 0 && m_ShowLine)
			{
				outMessage += ": " + fileName;
			}
			else
			{
				outMessage += " " + fileName;
			}
		}
		if (!string.IsNullOrEmpty(methodName) && m_ShowMethod)
		{
			if (!string.IsNullOrEmpty(fileName) && m_ShowFile)
			{
				outMessage += "." + methodName + "()";
			}
			else
			{
				if (line > 0 && m_ShowLine)
				{
					outMessage += ": " + methodName + "()";
				}
				else
				{
					outMessage += " " + methodName + "()";
				}
			}
		}

		// The " => " separator is only added when at least one prefix part above was written.
		if ((!string.IsNullOrEmpty(time) && m_ShowTime) || (!string.IsNullOrEmpty(fileName) && m_ShowFile) || (!string.IsNullOrEmpty(methodName) && m_ShowMethod) || (line > 0 && m_ShowLine))
		{//The output message should look like this example *12:30:5 (21): MyFileName.MethodName() => Debug.Log String Message Here.*
			outMessage += " => " + message;
		}
		else
		{//If there are no debug line options selected, don't add the " => " to the output string. Just output the beginning of the string + message without the " => ". Output should look like this *MessageHere*
			outMessage += message;
		}
		// Strips the leading space left when the time is hidden, so " (21): File.M() => msg"
		// becomes "(21): File.M() => msg".
		outMessage = outMessage.TrimStart(' ');

		// If both flags are set, the error level wins.
		if (isError)
		{
			UnityEngine.Debug.LogError(outMessage);
		}
		else if (isWarning)
		{
			UnityEngine.Debug.LogWarning(outMessage);
		}
		else
		{
			UnityEngine.Debug.Log(outMessage);
		}
	}

	private static void formatMessage(object message, bool isWarning = false, bool isError = false)
	{
		// Frame 0 is this method and frame 1 is the public Log, LogWarning or LogError wrapper, so
		// frame 2 is the caller. Calling this from any other depth reports the wrong file, method
		// and line. The true argument asks for file and line info.
		StackFrame stackFrame = new StackFrame(2, true);
		int line = 0;
		string[] splitFilePath = new string[50];
		string fileNameWithExt = "";
		string fileName = "";
		string methodName = "";
		try
		{
			line = stackFrame.GetFileLineNumber();
		}
		catch
		{
			line = -1;
		}
		try
		{
			// Only '/' is split on, so a path using '\' stays whole. A null file name throws here
			// and ends up as a null array, which skips the name parsing.
			splitFilePath = stackFrame.GetFileName().Split('/');
		}
		catch
		{
			splitFilePath = null;
		}

		if (splitFilePath != null)
		{
			fileNameWithExt = splitFilePath[splitFilePath.Length - 1];
			// Keeps the text before the first dot, so "My.File.cs" becomes "My".
			fileName = fileNameWithExt.Split('.')[0];
		}

		try
		{
			methodName = stackFrame.GetMethod().Name;
		}
		catch
		{
			methodName = "";
		}

		//*****Convert from 24 hour to 12 hour time
		int tempHour = System.DateTime.Now.Hour;

		// Converts to 12-hour time without AM/PM, so 13 becomes 1, while hour 0 stays 0 and 12
		// stays 12.
		if (!m_MilitaryTime && tempHour > 12)
		{
			tempHour = tempHour - 12;
		}
		//********** Add a timestamp to be written with the debug line
		string timestamp = tempHour + ":" + System.DateTime.Now.Minute + ":" + System.DateTime.Now.Second;
		//****** Format the debug line with options. Note each argument format is filtered for null or empty so user does not have to populate them all when calling debug lines.
		if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(methodName))
		{
			WriteToLog(timestamp, line, fileName, methodName, message, isWarning, isError);
		}
		else if (!string.IsNullOrEmpty(fileName) || !string.IsNullOrEmpty(methodName))
		{
			// A placeholder is filled in only when exactly one of the file and method names is
			// known.
			if (string.IsNullOrEmpty(fileName))
			{
				fileName = "<FileName>";
			}
			else
			{
				methodName = "<MethodName>";
			}
			WriteToLog(timestamp, line, fileName, methodName, message, isWarning, isError);
		}
		else
		{
			WriteToLog(timestamp, line, fileName, methodName, message, isWarning, isError);
		}
	}
}
