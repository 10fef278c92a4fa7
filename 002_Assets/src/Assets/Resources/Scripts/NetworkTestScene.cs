/*
 * Screen for a socket throughput test. OnStartTest opens a socket through a SocketManager added to
 * this object and, once it reports ready, starts a SocketSpeedTester sized to the chosen packet
 * count. The tester's static events drive the progress bars and averages, Update ticks a m:ss
 * timer while it runs, and the finish event re-enables the controls and closes the socket. Socket
 * errors trigger up to three reconnects behind a toast before the scene reloads. Handlers attached
 * in Awake are removed in OnDestroy, so the two lists must stay paired.
 */
using UnityEngine;
using System;

public class NetworkTestScene : CBaseComponent
{
  /// <summary>
  /// Bounds that OnPacketCountChanged applies to the packet count typed by the user.
  /// </summary>
  private const uint MAX_PACKETS = 100000;

  private const uint MIN_PACKETS = 100;

  public UIButton StartButton;
  public UIInput PacketCountWidget;

  [Space(10)]
  public UILabel StatusLabel;
  
  [Space(10)]
  public UIProgressBar SendProgressBar;
  public UIProgressBar ReceiveSuccessProgressBar;
  public UIProgressBar ReceiveFailureProgressBar;
  
  [Space(10)]
  public UILabel TestTimerLabel;
  
  [Space(10)]
  public UILabel SuccessFailLabel;
  public UILabel AverageDelayLabel;
  public UILabel AverageSizeLabel;
  public UILabel AverageCPSLabel;
  public UILabel AverageBPSLabel;
  
  [Space(10)]
	public UILabel DeviceConnectionLabel;
	
	private SocketSpeedTester m_Tester;
	
	private DateTime m_StartTime = new DateTime();
	
	/// <summary>
	/// Default packet count. It is shown in the input field at Awake and replaced whenever the
	/// input changes.
	/// </summary>
	private uint m_Packets = 5000;

  /// <summary>
  /// Counts handled socket errors since the last successful reconnect; zero means no reconnect is
  /// under way.
  /// </summary>
  private int m_SocketReconnectCount = 0;
  /// <summary>
  /// One toast is reused across reconnect attempts. It is created on the first error.
  /// </summary>
  private ToastPopup m_ReconnectPopup = null;

  public void OnStartTest()
  {
    // A new tester is built only when none exists or the old one has finished. Pressing Start
    // mid-test keeps the running tester, so the check below returns early.
    if(m_Tester == null || !m_Tester.Testing)
    {
      m_Tester = SocketSpeedTester.CreateSocketSpeedTest(m_Packets);
    }
    
    if(m_Tester.Testing)
    {
      return;
    }
    
    ResetLabels();
    
    StatusLabel.text = "Opening Socket...";
    // AddMissingComponent leaves an existing SocketManager in place, so repeated tests reuse the
    // same one.
    NGUITools.AddMissingComponent<SocketManager>(this._gameobject);
    GetCachedComponent<SocketManager>().SetupSocket((bool ready) =>
     {
      if(ready)
      {
        StatusLabel.text = "Starting Test...";
        TestTimerLabel.text = "0:00";

        // The start time is taken only once the socket is ready, so the timer excludes connection
        // time.
        m_StartTime = DateTime.UtcNow;

        m_Tester.StartTest();
        // The controls stay disabled until HandleTestFinishedEvent re-enables them.
        StartButton.isEnabled = false;
        PacketCountWidget.enabled = false;
      }
      else
      {
        StatusLabel.text = "Socket Failed";
      }
     });
  }
  
  public void OnBack()
  {
    Singleton<LevelTransitionManager>.Instance.PopScene();
  }
  
  public void OnPacketCountChanged()
  {
    // A failed parse leaves m_Packets at 0, which the clamp raises to 100. An entry of 250000
    // becomes 100000. The new count is used only by the next tester created.
    uint.TryParse(UIInput.current.value, out m_Packets);
    m_Packets = (uint)(Mathf.Clamp(m_Packets, MIN_PACKETS, MAX_PACKETS));
  }

  void Awake()
  {
    SocketSpeedTester.OnTestSentEvent += HandleTestSentEvent;
    SocketSpeedTester.OnTestResultsUpdatedEvent += HandleTestResultsUpdatedEvent;
    SocketSpeedTester.OnTestFinishedEvent += HandleTestFinishedEvent;
    SocketManager.SocketErrorEvent += HandleSocketErrorEvent;
    PacketCountWidget.value = m_Packets.ToString();
  }

  void Start()
  {
    ResetLabels();
  }
  
  void Update()
  {
    if(m_Tester != null && m_Tester.Testing)
    {
      // For example, 125.7 seconds shows as 2:05.
      double secs = (DateTime.UtcNow - m_StartTime).TotalSeconds;
      TestTimerLabel.text = string.Format("{0}:{1:00}", Mathf.FloorToInt((float)secs / 60), Mathf.FloorToInt((float)secs % 60));
    }
  }
  
  void OnDestroy()
  {
    SocketSpeedTester.OnTestSentEvent -= HandleTestSentEvent;
    SocketSpeedTester.OnTestResultsUpdatedEvent -= HandleTestResultsUpdatedEvent;
    SocketSpeedTester.OnTestFinishedEvent -= HandleTestFinishedEvent;
    SocketManager.SocketErrorEvent -= HandleSocketErrorEvent;
  }
	
  private void ResetLabels()
  {
    StatusLabel.text = string.Empty;

    SendProgressBar.value = 0;
    ReceiveSuccessProgressBar.value = 0;
    ReceiveFailureProgressBar.value = 0;
    
    TestTimerLabel.text = "0:00";
    
    SuccessFailLabel.text = string.Empty;
    AverageDelayLabel.text = string.Empty;
    AverageSizeLabel.text = string.Empty;
    AverageCPSLabel.text = string.Empty;
    AverageBPSLabel.text = string.Empty;
    
    // Anything other than a carrier data connection is labelled WIFI.
    DeviceConnectionLabel.text = SystemInfo.deviceModel + " -> " + (Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork ? "Cellular" : "WIFI");

  }
  
  private void HandleTestSentEvent(uint testsSent, uint totalPacketCount)
  {
    // Fraction of packets sent, e.g. 2500 of 5000 fills half the bar. Once all are sent, the
    // status switches to waiting.
    SendProgressBar.value = (float)testsSent / (float)totalPacketCount;
    
    if(testsSent < totalPacketCount)
    {
      StatusLabel.text = "Sending Test Packets...";
    }
    else
    {
      StatusLabel.text = "Waiting for Responses...";
    }
  }
  
  private void HandleTestResultsUpdatedEvent(SocketSpeedTester.OverallResults results, uint totalPacketCount)
  {
    // Both bars are scaled to the total packet count. Their combined fill reaches full width once
    // every packet has either succeeded or failed.
    ReceiveSuccessProgressBar.value = (float)results.Successes / (float)totalPacketCount;
    ReceiveFailureProgressBar.value = (float)results.Failures / (float)totalPacketCount;
    
    SuccessFailLabel.text = results.Successes + " : " + results.Failures;
			AverageDelayLabel.text = results.AvgDelay + "ms {Max: " + results.MaxDelay + "}";
    AverageSizeLabel.text = results.AvgSize.ToString("N2") + " bytes";
    AverageCPSLabel.text = results.AvgCPS.ToString("N2") + " cmd/sec";
    // AvgBPS is divided by 1024 for display, e.g. 51200 shows as 50.00.
    AverageBPSLabel.text = (results.AvgBPS / 1024.0f).ToString("N2") + " kbps";
  }
  
  private void HandleTestFinishedEvent()
  {
    StatusLabel.text = "Finished!";
    StartButton.isEnabled = true;
    PacketCountWidget.enabled = true;
    // Closes the socket immediately but keeps the SocketManager instance for the next test.
    GetCachedComponent<SocketManager>().CloseSocket(immediate: true, keepInstance: true);
  }

  private void HandleSocketErrorEvent(SocketManager.SocketErrorType errType) {
    // After the first error, further NotConnected errors are only logged. They return before the
    // counter increments, so they neither count as attempts nor start another reconnect.
    if (m_SocketReconnectCount != 0 && errType == SocketManager.SocketErrorType.NotConnected) {
      Debug.LogWarning("< - - - - - Network Tester: Socket Error \"" + errType + "\".");
      return;
    }

    if (m_ReconnectPopup == null)
      m_ReconnectPopup = PopupManager.SpawnToast("socketDisconnectedHeader", "socketReconnectingMessage", autoDismiss: -1f);

    // Counts 0, 1 and 2 reconnect, and the fourth counted error reloads the current scene. A
    // successful reconnect resets the count and closes the toast after 1.25 seconds.
    if (SocketManager.Instance != null && m_SocketReconnectCount < 3) {
      Debug.LogWarning("< - - - - - Network Tester: Socket Error \"" + errType + "\". Reconnecting...");
      StatusLabel.text = "Socket Error. Reconnecting...";
      SocketManager.Instance.SetupSocket((bool success) => {
        if (success) {
          Debug.Log("< - - - - - Network Tester: Socket Reconnected!");
          m_SocketReconnectCount = 0;
          m_ReconnectPopup.SetBody(Localization.Get("reconnectSuccess"));
          m_ReconnectPopup.Invoke("Close", 1.25f);
        }
      });
    } else {
      Debug.LogError("< - - - - - Network Tester: Socket Error \"" + errType + "\". Bailing...");
      StatusLabel.text = "Fatal Socket Error.";
      m_ReconnectPopup.SetBody("Failed to reconnect after 3 attempts. Reloading scene.");
      Singleton<LevelTransitionManager>.Instance.LoadScene(Application.loadedLevelName, false, true, null, true, true, true, true);
    }

    ++m_SocketReconnectCount;
  }
  
}
