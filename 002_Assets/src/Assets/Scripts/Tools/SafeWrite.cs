using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes a file without leaving it half written: the bytes go to a temp file beside it,
/// which then replaces the file. A full disk is told apart from other failures.
/// </summary>
public static class SafeWrite
{
	public enum WriteResult
	{
		Success,
		FileExists,
		DirectoryMissing,
		DiskFull,
		ExceptionCreateDirectory,
		ExceptionWriteBytes,
		ExceptionMoveFile
	}

	private const string TEMP_EXTENSION = ".tmp";

	// ERROR_HANDLE_DISK_FULL and ERROR_DISK_FULL (Windows), ENOSPC (elsewhere)
	private const int ERROR_HANDLE_DISK_FULL = 0x27;
	private const int ERROR_DISK_FULL = 0x70;
	private const int ENOSPC = 28;

	public static WriteResult Write(string path, string text, bool overwrite, bool createDirectory)
	{
		return Write(path, Encoding.UTF8.GetBytes(text ?? string.Empty), overwrite, createDirectory);
	}

	public static WriteResult Write(string path, byte[] bytes, bool overwrite, bool createDirectory)
	{
		if (!overwrite && File.Exists(path))
		{
			Debug.LogWarning("SafeWrite.Write() --> \"" + path + "\" exists and overwrite is off");
			return WriteResult.FileExists;
		}

		string directory = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
		{
			if (!createDirectory)
			{
				Debug.LogWarning("SafeWrite.Write() --> folder of \"" + path + "\" does not exist");
				return WriteResult.DirectoryMissing;
			}

			try
			{
				Directory.CreateDirectory(directory);
			}
			catch (Exception e)
			{
				Debug.LogError("SafeWrite.Write() --> could not create \"" + directory + "\": " + e.Message);
				return IsDiskFull(e) ? WriteResult.DiskFull : WriteResult.ExceptionCreateDirectory;
			}
		}

		string tempPath = path + TEMP_EXTENSION;
		try
		{
			File.WriteAllBytes(tempPath, bytes ?? new byte[0]);
		}
		catch (Exception e)
		{
			Debug.LogError("SafeWrite.Write() --> could not write \"" + tempPath + "\": " + e.Message);
			DeleteTemp(tempPath);
			return IsDiskFull(e) ? WriteResult.DiskFull : WriteResult.ExceptionWriteBytes;
		}

		try
		{
			File.Move(tempPath, path, true);
		}
		catch (Exception e)
		{
			Debug.LogError("SafeWrite.Write() --> could not move \"" + tempPath + "\" to \"" + path + "\": " + e.Message);
			DeleteTemp(tempPath);
			return IsDiskFull(e) ? WriteResult.DiskFull : WriteResult.ExceptionMoveFile;
		}

		return WriteResult.Success;
	}

	private static bool IsDiskFull(Exception e)
	{
		if (!(e is IOException))
		{
			return false;
		}

		int code = e.HResult & 0xFFFF;
		return code == ERROR_HANDLE_DISK_FULL || code == ERROR_DISK_FULL || e.HResult == ENOSPC;
	}

	private static void DeleteTemp(string tempPath)
	{
		try
		{
			if (File.Exists(tempPath))
			{
				File.Delete(tempPath);
			}
		}
		catch (Exception)
		{
			// nothing more to do; the next write replaces it
		}
	}
}
