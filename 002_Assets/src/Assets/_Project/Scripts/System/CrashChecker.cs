/*
 * Detects unclean exits with a PlayerPrefs flag and uploads the captured log. Awake checks whether
 * the last run reached OnDestroy; if not, it reports that run's saved log. It then marks the
 * current run as failed until OnDestroy sets it back. Every Unity log message is appended to a
 * capped buffer and saved to PlayerPrefs, so the text survives a crash.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class CrashChecker : MonoBehaviour
{
	private const string STORAGE_KEY = "log_storage";
	private const string SHUTDOWN_KEY = "successful_shutdown";
	private const int SUCCESS = 1;
	private const int FAIL = 0;
	private string m_Log = string.Empty;
	private const int LOG_LIMIT = 32768;

	void Awake()
	{
		DontDestroyOnLoad(gameObject);

		// A missing key defaults to success, so a first launch reports nothing.
		if (PlayerPrefs.GetInt(SHUTDOWN_KEY, SUCCESS) == FAIL)
		{
			m_Log = PlayerPrefs.GetString(STORAGE_KEY);
			Report(false);
		}

		// This must come after the check above; otherwise the previous run's result would be
		// overwritten before it is read.
		PlayerPrefs.SetInt(SHUTDOWN_KEY, FAIL);
		Application.logMessageReceived += LogHandler;
	}

	void OnDestroy()
	{
		PlayerPrefs.SetInt(SHUTDOWN_KEY, SUCCESS);
		Application.logMessageReceived -= LogHandler;
		Report(true);
	}

	void Report(bool successfulClose)
	{
		// only report success logs on debug builds
		if (successfulClose && Debug.isDebugBuild)
			Send(successfulClose);
		// else wait for user and then report
		else
		{
			Debug.LogError("App failed to close successfully.");
			StartCoroutine(WaitAndSend(successfulClose));
		}
	}

	void Send(bool successfulClose)
	{
		JSONObject data = JSONObject.obj;
		// Reads the persisted log rather than m_Log. Double quotes become apostrophes and tabs are
		// removed before upload.
		data.AddField("log", JSONObject.StringObject(
			PlayerPrefs.GetString(STORAGE_KEY).Replace('"','\'').Replace(@"""", "'").Replace('"', '\'').Replace(@"'\'", "'").Replace(@"\''", "'").Replace(@"\\n", "\n").Replace("\t", string.Empty)));
		// try again for 400 and 500 errors
		List<int> extraErrors = new List<int>();
		extraErrors.Add(400);
		extraErrors.Add(500);
		NetworkManager.WriteHTTP("user.uploadLog", data, (ex, json) => {}, null, extraErrors);
	}

	IEnumerator WaitAndSend(bool successfulClose)
	{
		// Polls every frame until a user is loaded, so the upload can be attributed.
		while (User.Me == null)
			yield return null;
		Send(successfulClose);
	}

	void LogHandler(string log, string trace, LogType type)
	{
		m_Log += type + ":" + log + "\n";
		// Keeps only the newest LOG_LIMIT characters. For example, a 32800-character buffer drops
		// its oldest 32.
		if (m_Log.Length > LOG_LIMIT)
			m_Log = m_Log.Substring(m_Log.Length - LOG_LIMIT);
		PlayerPrefs.SetString(STORAGE_KEY, m_Log);
	}
}
