/*
 * Shows Unity log messages in an in-game NGUI console. LogHandler subscribes to
 * Application.logMessageReceived and ignores every message until Initialize has run. Plain Log
 * messages can be dropped by three string filter lists. Each kept message is counted per type,
 * tagged with colour markup by AddLog and passed to the LogManagerLabel. The toggle handlers
 * change the Debug formatting flags, the type filters and truncation, and store their choices in
 * UserPreferences so SetupLogFormat can restore them. DumpLogFile writes the collected text to
 * disk and uploads it.
 */
using UnityEngine;
using BestHTTP;
using System.Collections.Generic;
using System.IO;
using System.Text;

using LogType = UnityEngine.LogType;

[Prefab("Prefabs/LogManager")]
public class LogManager : Singleton<LogManager>
{
  /// <summary>
  /// Groups the UI for one log type: the colour used for its tag and icon, its filter toggle, its
  /// icon sprite and its count label.
  /// </summary>
  [System.Serializable]
  public struct LogEntryUI
  {
    public Color DrawColor;
    public UIToggle EnableToggle;
    public UI2DSprite IconSprite;
    public UILabel CountLabel;

    /// <summary>
    /// Recolours the icon but keeps whatever alpha it already has, then shows the count.
    /// </summary>
    public void UpdateLabel(uint count)
    {
      Color drawColor = DrawColor;
      drawColor.a = IconSprite.alpha;
      IconSprite.color = drawColor;
      CountLabel.text = count.ToString();
    }
  }

  private const string FILE_NAME = "debugLog";
  private const string FILE_TYPE = "txt";

  public UIToggle TruncateToggle;
  public UIToggle ShowTimeToggle;
  public UIToggle ShowFileToggle;
  public UIToggle ShowMethodToggle;
  public UIToggle ShowLineToggle;
  public UIWidget BackgroundWidget;
  public LogManagerLabel TextList;

  public LogEntryUI LogElements;
  public LogEntryUI WarningElements;
  public LogEntryUI ErrorElements;
  public LogEntryUI ExceptionElements;

  public List<GameObject> LogTools = new List<GameObject>();

  public List<string> RemoveIfContains = new List<string>();
  public List<string> RemoveIfStartsWith = new List<string>();
  public List<string> RemoveIfEndsWith = new List<string>();

  public delegate void FakePurchasesToggled(bool fake);
  public static FakePurchasesToggled onFakePurchasesToggled;
  /// <summary>
  /// This flag is static and records whether the LogTools objects are currently active. It starts
  /// false.
  /// </summary>
  private static bool m_CurrentToolsState = false;
  /// <summary>
  /// Holds message counts per LogType and is shared across instances. LogHandler reads the Log,
  /// Warning, Error and Exception keys directly, so ResetCounts must seed all four.
  /// </summary>
  private static readonly Dictionary<LogType, uint> ms_MsgCount = new Dictionary<LogType, uint>();

  public static bool IsInitialized { get; private set; }
  public static bool IsFakingIAP { get; private set; }
  public static bool UserLowQualityAssets { get; private set; }
  /// <summary>
  /// "Enabled" means the panel's alpha is about 1. Setting false hides the panel by setting alpha
  /// to 0, and the TryRebuild call then does nothing.
  /// </summary>
  public bool ManagerEnabled { get { return Mathf.Approximately(GetCachedComponent<UIPanel>().alpha, 1f); } set { GetCachedComponent<UIPanel>().alpha = value ? 1f : 0f; TryRebuild(); } }

  private static string GetFileName()
  {
    var time = System.DateTime.UtcNow;
    // The date and time follow the current culture's short formats, with '/' and ':' replaced by
    // '.' so the text can be used in a file name.
    return AssetCacheManager.RootConfigPath + "/Logs/" + FILE_NAME + "-" + time.ToShortDateString().Replace('/', '.') + "-" + time.ToShortTimeString().Replace(':', '.') + "." + FILE_TYPE;
  }

  /// <summary>
  /// Copies the four persisted display flags into the Debug flags and the matching toggles, then
  /// applies the persisted truncation setting.
  /// </summary>
  public void SetupLogFormat()
  {
    if (UserPreferences.LogShowFileEnable == false)
    {
      Debug.ShowFile = false;
      ShowFileToggle.value = false;
    }
    else
    {
      Debug.ShowFile = true;
      ShowFileToggle.value = true;
    }

    if (UserPreferences.LogShowLineEnable == false)
    {
      Debug.ShowLine = false;
      ShowLineToggle.value = false;
    }
    else
    {
      Debug.ShowLine = true;
      ShowLineToggle.value = true;
    }

    if (UserPreferences.LogShowMethodEnable == false)
    {
      Debug.ShowMethod = false;
      ShowMethodToggle.value = false;
    }
    else
    {
      Debug.ShowMethod = true;
      ShowMethodToggle.value = true;
    }

    if (UserPreferences.LogShowTimeEnable == false)
    {
      Debug.ShowTime = false;
      ShowTimeToggle.value = false;
    }
    else
    {
      Debug.ShowTime = true;
      ShowTimeToggle.value = true;
    }

    TextList.TruncateText(UserPreferences.LogTruncateEnable);
    TruncateToggle.value = UserPreferences.LogTruncateEnable;
  }

  /// <summary>
  /// Initializes the log manager so it can start listening for Debug logs
  /// </summary>
  public static void Initialize()
  {
    // Repeat calls return early. Only the first call hides the panel and opens the LogHandler
    // gate.
    if (IsInitialized)
    {
      return;
    }
    IsInitialized = true;
    Instance.ManagerEnabled = false;
  }

  /// <summary>
  /// Wrapper of the log handler method for use with external access
  /// </summary>
  /// <param name="log">The log message</param>
  /// <param name="type">The type/level of log message</param>
  public void AddLog(string log, LogType type = LogType.Log)
  {
    Color drawColor = ElementsByType(type).DrawColor;
    // NGUI colour markup wraps the type name. For example, a Warning with DrawColor (1, 1, 0)
    // becomes "[FFFF00][Warning][-] msg", where [-] ends the colour.
    string newLog = "[" + drawColor.ToHexStringRGB() + "][" + type.ToString() + "][-] " + log;
    TextList.Add(newLog, type, false);
    // Truncation is applied again after every added entry.
    TextList.TruncateText(UserPreferences.LogTruncateEnable);
    TryRebuild();
  }

  /// <summary>
  /// UIToggle.current is the toggle whose event is firing, so this and the other Toggle handlers
  /// only work when wired as NGUI toggle callbacks.
  /// </summary>
  public void ToggleFakedIAP()
  {
    IsFakingIAP = UIToggle.current.value;
    if (onFakePurchasesToggled != null)
    {
      onFakePurchasesToggled(IsFakingIAP);
    }
  }

  /// <summary>
  /// Each ShowX handler updates the live Debug flag and persists it, so SetupLogFormat restores the
  /// same choice later.
  /// </summary>
  public void ToggleShowTime()
  {
    Debug.ShowTime = UIToggle.current.value;
    UserPreferences.LogShowTimeEnable = UIToggle.current.value;
    TryRebuild();
  }

  public void ToggleShowFile()
  {
    Debug.ShowFile = UIToggle.current.value;
    UserPreferences.LogShowFileEnable = UIToggle.current.value;
    TryRebuild();
  }

  public void ToggleShowMethod()
  {
    Debug.ShowMethod = UIToggle.current.value;
    UserPreferences.LogShowMethodEnable = UIToggle.current.value;
    TryRebuild();
  }

  public void ToggleTruncate()
  {
    UserPreferences.LogTruncateEnable = UIToggle.current.value;
    TextList.TruncateText(UIToggle.current.value);
    TryRebuild();
  }

  public void ToggleShowLine()
  {
    Debug.ShowLine = UIToggle.current.value;
    UserPreferences.LogShowLineEnable = UIToggle.current.value;
    TryRebuild();
  }

  /// <summary>
  /// Only records the flag, for other code to read.
  /// </summary>
  public void ToggleLowQualityShooter()
  {
    UserLowQualityAssets = UIToggle.current.value;
  }

  public void DumpLogFile()
  {
    // Order: build the text from the paragraphs, write it to the Logs folder, clear the list, add
    // a note with the path, then upload the same text.
    List<LogManagerLabel.Paragraph> Paragraphs = TextList.GetParagraphs();
    StringBuilder builder = new StringBuilder("--- Log File for User " + UserPreferences.Email + " from " + System.DateTime.UtcNow + " ---");
    foreach (var item in Paragraphs)
    {
      // Drops the first ten characters of each paragraph, then splits multi-line entries, such as
      // errors with appended traces, into separate lines.
      string[] splitter = item.text.Remove(0, 10).Split('\n');
      for (int i = 0; i < splitter.Length; ++i)
      {
        builder.AppendLine(splitter[i]);
      }
    }
    string path = GetFileName();
    // File.WriteAllText does not create folders, so the directory is made first. This does nothing
    // if it already exists.
    Directory.CreateDirectory(AssetCacheManager.RootConfigPath + "/Logs/");
    File.WriteAllText(path, builder.ToString());
    // The list is cleared before the upload finishes. The upload uses the builder's text, not the
    // list.
    TextList.Clear();
    TextList.Add("[DEBUG] Log file saved to disk at " + path, LogType.Log, true);

    JSONObject temp = JSONObject.obj;
    // Double quotes become single quotes, the sequences '\' and \'' collapse to one quote, and \\n
    // becomes a newline before the text is placed in the JSON "log" field.
    temp.AddField("log", JSONObject.StringObject(builder.ToString().Replace('"', '\'').Replace("\"", "'").Replace('"', '\'').Replace("'\\'", "'").Replace("\\''", "'").Replace("\\\\n", "\n")));
    List<int> temporary = new List<int>();
    temporary.Add(400);
    temporary.Add(500);
    // A non-null exception adds an error entry. Otherwise the entry names the current host URL.
    NetworkManager.WriteHTTP("user.uploadLog", temp, (ex, json) =>
    {
      if (ex != null)
      {
        TextList.Add("[DEBUG] Log file failed to upload to the server.", LogType.Error, true);
        return;
      }
      else
        TextList.Add("[DEBUG] Log file successfully uploaded to " + NetworkManager.CurrentHost.URL, LogType.Log, true);
    }, null, temporary);
  }

  /// <summary>
  /// Flips every LogTools object to the opposite of the shared state, then flips the state itself.
  /// </summary>
  public void OnToolsPressed()
  {
    foreach (var item in LogTools)
    {
      item.SetActive(!m_CurrentToolsState);
    }
    m_CurrentToolsState = !m_CurrentToolsState;
    TryRebuild();
  }

  /// <summary>
  /// Each display filter handler closes the tools first if they are open, then sets the matching
  /// filter on the label and rebuilds.
  /// </summary>
  public void ToggleLogDisplay()
  {
    if (m_CurrentToolsState == true)
      OnToolsPressed();
    TextList.LogsEnabled = UIToggle.current.value;
    TryRebuild();
  }

  public void ToggleWarningDisplay()
  {
    if (m_CurrentToolsState == true)
      OnToolsPressed();
    TextList.WarningsEnabled = UIToggle.current.value;
    TryRebuild();
  }

  public void ToggleErrorDisplay()
  {
    if (m_CurrentToolsState == true)
      OnToolsPressed();
    TextList.ErrorsEnabled = UIToggle.current.value;
    TryRebuild();
  }

  public void ToggleExceptionDisplay()
  {
    if (m_CurrentToolsState == true)
      OnToolsPressed();
    TextList.ExceptionsEnabled = UIToggle.current.value;
    TryRebuild();
  }

  public void InputFilterText()
  {
    if (m_CurrentToolsState == true)
      OnToolsPressed();

    if (m_CurrentToolsState == true)
      OnToolsPressed();
    TextList.FilterText = UIInput.current.value;
    TryRebuild();
  }

  /// <summary>
  /// Assert messages share the Exception UI, and any other type falls back to the Log UI.
  /// </summary>
  private LogEntryUI ElementsByType(LogType type)
  {
    switch (type)
    {
      case LogType.Log:
        return LogElements;

      case LogType.Warning:
        return WarningElements;

      case LogType.Error:
        return ErrorElements;

      case LogType.Exception:
      case LogType.Assert:
        return ExceptionElements;

      default:
        return LogElements;
    }
  }

  /// <summary>
  /// Keeps the manager across scenes, seeds the counters and subscribes. OnDestroy unsubscribes, so
  /// the handler is not left registered on a destroyed object.
  /// </summary>
  private void Awake()
  {
    DontDestroyOnLoad(_gameobject);
    ResetCounts();
    Application.logMessageReceived += LogHandler;
  }

  private void OnDestroy()
  {
    Application.logMessageReceived -= LogHandler;
  }

  private void OnLevelWasLoaded(int lvl)
  {
    // Reset log message count each time a new level is loaded
    ResetCounts();
  }

  /// <summary>
  /// Assert is not seeded here. LogHandler adds it on first use.
  /// </summary>
  private void ResetCounts()
  {
    ms_MsgCount.Clear();
    ms_MsgCount.Add(LogType.Log, 0);
    ms_MsgCount.Add(LogType.Warning, 0);
    ms_MsgCount.Add(LogType.Error, 0);
    ms_MsgCount.Add(LogType.Exception, 0);
  }

  /// <summary>
  /// Unlike TryRebuild, this rebuilds even when the panel is hidden or moved.
  /// </summary>
  public void ForceRebuild()
  {
    if (m_CurrentToolsState == true)
      OnToolsPressed();
    TextList.Rebuild();
  }

  public void TryRebuild()
  {
    // Skips the rebuild when the background's local x is below -20 or the panel is hidden. For
    // example, x = -25 skips and x = 0 rebuilds.
    if (BackgroundWidget.cachedTransform.localPosition.x < -20f || ManagerEnabled == false)
      return;
    TextList.Rebuild();
  }

  private void LogHandler(string log, string trace, LogType type)
  {
    if (IsInitialized == false) return;

    // Filter out specified prints
    if (type == LogType.Log)
    {
      // Only plain Log messages are filtered. A match in any list drops the message before it is
      // counted. An empty string in any list matches, and so drops, every Log message.
      foreach (var val in RemoveIfContains)
      {
        if (log.Contains(val))
        {
          return;
        }
      }
      foreach (var val in RemoveIfStartsWith)
      {
        if (log.StartsWith(val))
        {
          return;
        }
      }
      foreach (var val in RemoveIfEndsWith)
      {
        if (log.EndsWith(val))
        {
          return;
        }
      }
    }
    // Types without a seeded key, such as Assert, are added here. Their counts are not shown,
    // because only the four labels below are refreshed.
    if (!ms_MsgCount.ContainsKey(type))
    {
      ms_MsgCount.Add(type, 0);
    }
    ++ms_MsgCount[type];
    ExceptionElements.UpdateLabel(ms_MsgCount[LogType.Exception]);
    ErrorElements.UpdateLabel(ms_MsgCount[LogType.Error]);
    WarningElements.UpdateLabel(ms_MsgCount[LogType.Warning]);
    LogElements.UpdateLabel(ms_MsgCount[LogType.Log]);

    // The stack trace is appended only for Error and Exception, so multi-line entries come only
    // from these types.
    if (type == LogType.Error || type == LogType.Exception)
    {
      if (!string.IsNullOrEmpty(trace))
      {
        log = log + "\n" + trace;
      }
    }

    LogManager.Instance.AddLog(log, type);
  }
}
