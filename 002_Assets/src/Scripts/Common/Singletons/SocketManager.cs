/*
 * Keeps one long-lived TCP connection to a live game server for the app, sending newline-delimited
 * JSON lines and turning each received line into either a per-request callback or one of many
 * static events. Connecting first gets a host and auth token over HTTP in GetHostAndToken, then
 * calls BeginConnect; the connect callback starts a background read thread and queues main-thread
 * work that sends the connect message and starts the ping and health coroutines. Background
 * threads never touch game state directly: they push actions onto m_ExecuteInUnityThread and
 * parsed JSON onto m_PendingResponses, both locked, and Update drains both on the main thread
 * before flushing m_PendingWrites in batches. Closing sends a disconnect message, waits for writes
 * to drain, then RealClose resets every queue and counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using static GarnoRio;

/// <summary>
/// Singleton component: Awake keeps the first instance alive across scenes and destroys any later
/// one, and the events are static so subscribers outlive any single instance.
/// </summary>
public sealed class SocketManager : CBaseComponent
{
	/// <summary>
	/// Set by Awake for the first instance; cleared by CloseSocket or RealClose unless keepInstance
	/// is passed.
	/// </summary>
	public static SocketManager Instance = null;
	public const string RECONNECT_POPUP_PREFAB = "Prefabs/GUI/Popup/Reconnect";

	/// <summary>
	/// Work queued from the connect callback and read threads, run by Update on the main thread;
	/// every access locks the queue itself.
	/// </summary>
	private readonly Queue<Action> m_ExecuteInUnityThread = new Queue<Action>();
	/// <summary>
	/// Serialized, already salted lines waiting to be sent; unlike the two queues filled by
	/// threads, this one is not locked.
	/// </summary>
	private readonly Queue<string> m_PendingWrites = new Queue<string>();
	/// <summary>
	/// Maps each "_pt" number handed out by RegisterCallback to its callback; HandleResponse calls
	/// the callback once for the matching reply and then removes it.
	/// </summary>
	private readonly Dictionary<int, Callback<NetworkException, JSONObject>> m_PendingRequests = new Dictionary<int, Callback<NetworkException, JSONObject>>();
	private readonly Queue<JSONObject> m_PendingResponses = new Queue<JSONObject>();
	/// <summary>
	/// Types of the most recent events handled, capped at MAX_RECENT_EVENTS by HandleResponse and
	/// dumped by OnUnhandledException.
	/// </summary>
	private readonly Queue<string> m_EventsBeforeCrash = new Queue<string>();

	/// <summary>
	/// Filled together with m_LiveHost by GetHostAndToken; while both are non-empty the HTTP lookup
	/// is skipped, and a failed connect or ClearLiveHost clears both.
	/// </summary>
	private string m_AuthToken;
	private string m_LiveHost;
	/// <summary>
	/// Taken from the "lgc" field of the cyvavel.connect reply and passed to NetworkManager.Season
	/// for every salted write; empty until that reply arrives.
	/// </summary>
	private string m_Salt = string.Empty;
	private TcpClient m_Socket;
	private Thread m_ReadThread;
	/// <summary>
	/// Pending SetupSocket callback; whichever path finishes first (token failure, connect
	/// exception, failed EndConnect, or the cyvavel.connect reply) calls it once and nulls it.
	/// </summary>
	private Callback<bool> mConnectCallback;

	/// <summary>
	/// Value for "mn" on writes without a callback; post-incremented, so the first such message
	/// gets 0. RealClose resets it.
	/// </summary>
	private int m_MessageCount = 0;
	/// <summary>
	/// Pre-incremented in RegisterCallback, so ids start at 1 and pass the pt &gt;= 0 test in
	/// HandleResponse.
	/// </summary>
	private int m_RequestCounter = 0;
	/// <summary>
	/// Number of BeginWrite calls not yet completed: raised on the main thread, lowered in
	/// Thread_WriteComplete, and held under MAX_WRITES, so at most one write is in flight.
	/// </summary>
	private uint m_CurrentWrites = 0;
	/// <summary>
	/// Makes OnLevelWasLoaded ignore the first scene load it sees.
	/// </summary>
	private bool m_FirstScenePassed = false;

	/// <summary>
	/// Timestamp of the latest ping sent; zero means none since CloseSocket, and the system.ping
	/// handler then skips the latency check.
	/// </summary>
	private ulong m_LastPingTime;

	/// <summary>
	/// Taken from the static CurrID by pre-increment, so instances are numbered 1, 2, …; PrependID
	/// puts it in every log line to tell duplicates apart.
	/// </summary>
	private uint m_ID;
	private static uint CurrID = 0;

	/// <summary>
	/// Set true only after a successful EndConnect and false on connect failure or in RealClose;
	/// IsConnected requires it, and NetworkCheck, SendPing and the read thread loop only while it
	/// holds.
	/// </summary>
	public bool SocketReady { get; private set; }
	/// <summary>
	/// Set by CloseSocket; it stops a second disconnect message and the ping loop, and only the
	/// restartSocket error action clears it again.
	/// </summary>
	private bool m_IsDying = false;

	/// <summary>
	/// Used only by the read thread: raw received text is split on '\n' into whole lines, and any
	/// trailing partial line is kept for the next read.
	/// </summary>
	private class ReadBlock
	{
		public const int BUFFER_SIZE = 1024;
		/// <summary>
		/// Number of bytes asked for on each Read; equals the buffer length.
		/// </summary>
		public int Size = BUFFER_SIZE;
		public byte[] Buffer = new byte[BUFFER_SIZE];
		public readonly Queue<string> LineQueue = new Queue<string>(10);

		/// <summary>
		/// Holds a partial line between reads until its newline arrives.
		/// </summary>
		private readonly StringBuilder mBuilder = new StringBuilder();

		public ReadBlock() { }

		/// <summary>
		/// Example: "ab\ncd" enqueues "ab" and keeps "cd"; a later "e\n" enqueues "cde". Only '\n'
		/// splits, so a '\r' before it stays at the end of the line.
		/// </summary>
		public void AppendCurrent(string readText)
		{
			foreach (var c in readText)
			{
				if (c == '\n') //we have a full queue
				{
					LineQueue.Enqueue(mBuilder.ToString());
					mBuilder.Remove(0, mBuilder.Length);
				}
				else
				{
					mBuilder.Append(c);
				}
			}
		}
	}

	////////////////////////////////
	//		Unity Callbacks		  //
	////////////////////////////////

	void Awake()
	{
		// The id is taken before the singleton check, so even a duplicate that destroys itself
		// logs under its own number.
		m_ID = ++CurrID;

		if (null == Instance)
		{
			Instance = this;
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
			// Keeps the connection alive across scene loads; OnLevelWasLoaded decides when to
			// close it.
			DontDestroyOnLoad(_gameobject);
		}
		else
		{
			Debug.Log(PrependID("Destroying SocketManager because another was already open."));
			// The duplicate's OnDestroy then runs RealClose(true), which leaves Instance pointing
			// at the surviving manager.
			Destroy(_gameobject);
		}
	}

	/// <summary>
	/// Sends the disconnect message only when still connected and CloseSocket has not already sent
	/// one, then resets state with keepInstance true, so RealClose neither calls Destroy again nor
	/// clears Instance.
	/// </summary>
	void OnDestroy()
	{
		Debug.Log(PrependID("SocketManager:OnDestroy"));
		AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;

		if (IsConnected() && !m_IsDying)
		{
			JSONObject message = new JSONObject();
			message.AddField("cmd", "cyvavel.disconnect");
			WriteSocket(message, null, true);
		}

		RealClose(true);
	}

	/// <summary>
	/// The first load is the scene the manager was created in; after that, any scene other than
	/// "Playfield" starts the delayed close, which clears Instance and later destroys the object.
	/// </summary>
	void OnLevelWasLoaded(int lvlIndex)
	{

		if (!m_FirstScenePassed)
		{
			m_FirstScenePassed = true;
			return;
		}

		if (Application.loadedLevelName != "Playfield" && !m_IsDying)
		{
            CloseSocket();
        }
    }

	/// <summary>
	/// Thread actions run first so work queued by the connect callback (the connect message,
	/// coroutine starts) happens before this frame's replies and writes.
	/// </summary>
	void Update()
	{
		// jump to unity thread if there are any
		while (true)
		{
			// Each action is dequeued under the lock but run outside it, so background threads are
			// not blocked while it runs; actions queued meanwhile are still run this frame because
			// the loop only stops on an empty queue.
			Action action;
			lock (m_ExecuteInUnityThread)
			{
				if (m_ExecuteInUnityThread.Count == 0)
				{
					break;
				}
				action = m_ExecuteInUnityThread.Dequeue();
			}
			if (null != action)
			{
				action();
			}
		}

		// process pending responses
		lock (m_PendingResponses)
		{
			while (m_PendingResponses.Count != 0)
			{
				HandleResponse(m_PendingResponses.Dequeue());
			}
		}

		// process pending writes
		while (TryWriteSocket())
		{ }
	}

	/// <summary>
	/// Only a resume restarts the health check; NetworkCheck exits at once if the socket was never
	/// ready.
	/// </summary>
	void OnApplicationPause(bool paused)
	{
		if (paused)
		{
			return;
		}

		// force coroutine stop first waiting
		StopCoroutine(NetworkCheck());
		StartCoroutine(NetworkCheck());
	}

	////////////////////////////////
	//		  Connection	      //
	////////////////////////////////

	public void ClearLiveHost()
	{
		// Forces the next SetupSocket to fetch a fresh host and token over HTTP.
		m_AuthToken = null;
		m_LiveHost = null;
	}

	/// <summary>
	/// With no altHost and a live connection it reports true and returns; any altHost forces a new
	/// connection. Otherwise it stores the callback, gets host and token (possibly synchronously
	/// from cache), and starts an asynchronous connect whose result arrives through
	/// Thread_SocketConnected.
	/// </summary>
	public void SetupSocket(Callback<bool> callback = null, string altHost = null)
	{
		if (string.IsNullOrEmpty(altHost) && IsConnected())
		{
			if (null != callback)
			{
				callback(true);
			}
			return;
		}

		mConnectCallback = callback;

		GetHostAndToken((bool success) =>
		{
			if (false == success)
			{
				SocketReady = false; // just to reset if this was an issue sending the connect id to the live server
				if (null != mConnectCallback)
				{
					// SocketReady was just cleared, so IsConnected() is false here and the
					// callback always gets false.
					mConnectCallback(IsConnected());
					mConnectCallback = null;
				}

				if (null != SocketErrorEvent)
				{
					SocketErrorEvent(SocketErrorType.NoToken);
				}
				return;
			}

			try
			{
				// connect to new socket
				string host = m_LiveHost;
				if (null != altHost) // is this so we can connect to a friends playfield?
				{
					Debug.Log(PrependID("Loading alternate socket host:" + altHost));
					host = altHost;
				}

				// The host must be "name:port": "h:9000" gives host "h" and port 9000. Without a
				// colon, index 1 throws IndexOutOfRangeException and a non-numeric port throws
				// FormatException, both handled by the catch below.
				string host_part = host.Split(':')[0];
				int port_part = Int32.Parse(host.Split(':')[1]);
				Debug.Log(PrependID("Initializing Socket: " + host_part + ":" + port_part));

				m_Socket = new TcpClient();
				// Thread_SocketConnected runs on a thread-pool thread; it reads the m_Socket field
				// rather than the state object passed here.
				m_Socket.BeginConnect(host_part, port_part, Thread_SocketConnected, m_Socket);

				// Raises TimedOut after CONNECT_TIMEOUT seconds unless the queued success action's
				// StopAllCoroutines ends it first.
				StartCoroutine(SocketConnectTimeout(CONNECT_TIMEOUT));
			}
			catch (Exception ex)
			{
				SocketReady = false;

				if (null != mConnectCallback)
				{
					// SocketReady is false here too, so this reports false.
					mConnectCallback(IsConnected());
					mConnectCallback = null;
				}

				if (null != SocketErrorEvent)
				{
					SocketErrorEvent(SocketErrorType.ConnectFailed);
				}

				Debug.Log(PrependID("Socket connection error: " + ex));
			}
		});
	}

	private const int CONNECT_TIMEOUT = 5;

	public bool IsConnected()
	{
		// The checks short-circuit in order; the final Poll waits up to 10 microseconds and is
		// true when the socket can be written. The read thread calls this as well as the main
		// thread.
		return SocketReady && m_Socket != null && m_Socket.Connected && m_Socket.Client.Poll(10, SelectMode.SelectWrite);
	}

	/// <summary>
	/// Sends one disconnect message if still connected, marks the manager dying, then either resets
	/// at once or waits for pending writes to flush first.
	/// </summary>
	public void CloseSocket(bool immediate = false, bool keepInstance = false)
	{
		Debug.Log(PrependID("CloseSocket() -> immediate = " + immediate));
		// Clearing this makes a late system.ping reply skip its latency check.
		m_LastPingTime = 0;

		if (IsConnected() && !m_IsDying)
		{
			JSONObject message = new JSONObject();
			message.AddField("cmd", "cyvavel.disconnect");

			// Write Synchronously
			WriteSocket(message, null, true);
		}
		// Set after the disconnect is queued, so the check above lets only one disconnect out; it
		// also ends the SendPing inner loop and stops OnDestroy sending another.
		m_IsDying = true;

		if (immediate)
		{
			// Immediate close drops any lines still in m_PendingWrites.
			RealClose(keepInstance);
		}
		else
		{
			// Instance is cleared straight away, while this object lives on until
			// WaitAndCloseSocket finishes flushing.
			if (!keepInstance && Instance == this)
			{
				Instance = null;
			}

			StartCoroutine(WaitAndCloseSocket(keepInstance));
		}
	}

	/// <summary>
	/// A call with a callback is tagged with a fresh "_pt" id and the session; one without is
	/// tagged with the running "mn" count. When salted, "lgs" is computed over the text that
	/// already holds those fields, and the text is printed again to include it. The line is always
	/// queued, even if no connection is up yet.
	/// </summary>
	public void WriteSocket(JSONObject request, Callback<NetworkException, JSONObject> callback = null, bool shouldSalt = true)
	{
		if (null != callback)
		{
			// generate callback ID
			request.AddField("_pt", RegisterCallback(callback));
			// append session ID
			request.AddField("session", UserPreferences.Session);
		}
		else
		{
			request.AddField("mn", m_MessageCount++);
		}

		string jsonString = request.print(false);
		if (shouldSalt)
		{
			// NetworkManager.Season gets the printed JSON and m_Salt, which is still empty before
			// the cyvavel.connect reply.
			request.AddField("lgs", NetworkManager.Season(jsonString, m_Salt));
			jsonString = request.print(false);
		}
		// add line to queue to write ASAP
		m_PendingWrites.Enqueue(jsonString);

		// Only a socket that was ready and has dropped raises NotConnected; before the connect
		// finishes SocketReady is false, so the line just waits in the queue for Update.
		if (SocketReady && !IsConnected())
		{
			Debug.LogWarning(PrependID("Attempting to write on a socket that is not connected."));

			if (null != SocketErrorEvent)
			{
				SocketErrorEvent(SocketErrorType.NotConnected);
			}
			return;
		}

		// we probably have a free spot so let's try and write it
		if (m_CurrentWrites < MAX_WRITES)
		{
			TryWriteSocket();
		}
	}

	private string PrependID(string msg)
	{
		// Example: with m_ID 2, "x" becomes "[ID:2] - x".
		return string.Format("[ID:{0}] - {1}", m_ID, msg);
	}

	/// <summary>
	/// Callable from any thread; the action runs in the next Update unless RealClose clears the
	/// queue first.
	/// </summary>
	private void RunInUnityThread(Action action)
	{
		lock (m_ExecuteInUnityThread)
		{
			m_ExecuteInUnityThread.Enqueue(action);
		}
	}

	////////////////////////////////
	//		Internal Helpers	  //
	////////////////////////////////
	
	private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
	{
		// Unsubscribing first means this handler runs at most once.
		AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;

		if (null != sender)
		{
			string type = sender.GetType().ToString();
			CrittercismManager.LeaveBreadcrumb(type + " caused a SocketManager crash for user: " + User.Me.Email);
			Debug.Log(PrependID(type + " caused a SocketManager crash for user: " + User.Me.Email));
		}

		if (null != m_EventsBeforeCrash)
		{
			// The count is fixed before the loop, which empties the queue oldest first, so index 0
			// is the oldest recorded event.
			int count = m_EventsBeforeCrash.Count;
			for (int i = 0; i < count; i++)
			{
				string str = m_EventsBeforeCrash.Dequeue();
				CrittercismManager.LeaveBreadcrumb(i + ": " + str);
				Debug.Log(PrependID(i + ": " + str));
			}
		}
	}

	/// <summary>
	/// Requests a liveHost from the webserver as well as inserting an authToken. 
	/// If a result value is provided, it is called on completion and the connection result will be sent back
	/// as an argument. 
	/// </summary>
	private void GetHostAndToken(Callback<bool> result)
	{
		// A cached host and token answer synchronously with true, without any HTTP call.
		if (!string.IsNullOrEmpty(m_AuthToken) && !string.IsNullOrEmpty(m_LiveHost))
		{
			// already have it
			if (result != null)
			{
				result(true);
			}
			return;
		}

		// get service 
		Callback<NetworkException, JSONObject> callback = (NetworkException ex, JSONObject json) =>
		{
			if (null != json)
			{
				m_AuthToken = json.GetField("liveAuthToken").str;
				string liveHost = json.GetField("liveHost").str;
				int schemeEnd = liveHost.IndexOf("://");
				m_LiveHost = (schemeEnd >= 0 ? liveHost.Substring(schemeEnd + 3) : liveHost).TrimStart('/');
			}
			else
			{
				Debug.LogError(PrependID("Failed to get Live Host and Auth Token: " + ex));
			}

			if (null != result)
			{
				// Success needs a reply and "liveDown" not true; token and host are stored even
				// when liveDown is true, and the cached branch above then reports true on the next
				// call.
				result(json != null && !json.Get("liveDown", false));
			}
		};

		JSONObject message = new JSONObject();
		// A groupId containing '*' gives locType "local", any other groupId "group", with the
		// groupId as location; no groupId gives "public" with the stored tier as location.
		if (DataStore.Has<string>("groupId"))
		{
			if (DataStore.Get<string>("groupId").Contains("*"))
			{
				message.AddField("locType", "local");
			}
			else
			{
				message.AddField("locType", "group");
			}

			message.AddField("location", DataStore.Get<string>("groupId"));
		}
		else
		{
			message.AddField("locType", "public");
			message.AddField("location", DataStore.Get<string>("tier"));
		}

		NetworkManager.WriteHTTP("user.liveTokenLocation", message, callback);
	}

	/// <summary>
	/// Polls once a second while writes are pending or in flight, and gives up after 30 checks;
	/// RealClose runs either way.
	/// </summary>
	private IEnumerator WaitAndCloseSocket(bool keepInstance)
	{
		const int FAILSAFE_TIME_SECONDS = 30;
		int failsafe = FAILSAFE_TIME_SECONDS;
		// Checked before the first wait, so with nothing pending RealClose runs in the same frame
		// the coroutine starts.
		while (m_CurrentWrites != 0 || m_PendingWrites.Count != 0)
		{
			yield return new WaitForSeconds(1);

			failsafe--;
			if (failsafe <= 0) // wait 30 seconds for the stream to flush before cutting time
			{
				Debug.Log(PrependID("Socket close failsafe activated after " + FAILSAFE_TIME_SECONDS + " seconds:" +
									"\nPending Writes = " + m_PendingWrites.Count + 
									"\nCurrent Writes = " + m_CurrentWrites));
				break;
			}
		}

		RealClose(keepInstance);
	}

	/// <summary>
	/// Closes the client and resets all state; clearing SocketReady makes the read thread,
	/// NetworkCheck and SendPing leave their loops. Callbacks still in m_PendingRequests are
	/// discarded without being called.
	/// </summary>
	private void RealClose(bool keepInstance)
	{
		if (null != m_Socket)
		{
			m_Socket.Close();
			m_Socket = null;
		}


		// reset state
		SocketReady = false;
		m_CurrentWrites = 0;
		m_PendingWrites.Clear();
		lock (m_ExecuteInUnityThread) { m_ExecuteInUnityThread.Clear(); }
		m_MessageCount = 0;
		m_PendingRequests.Clear();
		lock (m_PendingResponses) { m_PendingResponses.Clear(); }
		m_RequestCounter = 0;

		// With keepInstance false both the component and its GameObject are destroyed;
		// restartSocket passes true so the same object can reconnect.
		if (!keepInstance)
		{
			if (Instance == this)
			{
				Instance = null;
			}
			Destroy(this);
			Destroy(gameObject);
		}

		Debug.Log(PrependID("Socket closed:" + (keepInstance ? "keep" : "destroy")));
	}

	/// <summary>
	/// Returns true only when a batch write was started; each guard returns false without dequeuing
	/// anything.
	/// </summary>
	private bool TryWriteSocket()
	{
		if (m_PendingWrites.Count == 0)
		{
			return false;
		}
		if (m_CurrentWrites >= MAX_WRITES)
		{
			return false;
		}
		if (!IsConnected())
		{
			return false;
		}
		if (!m_Socket.GetStream().CanWrite)
		{
			Debug.LogWarning(PrependID("Failed to write: Socket stream can't write.."));
			return false;
		}

		// batch multiple messages into one write
		uint line_count = 0;
		string send_string = string.Empty;
		while ((m_PendingWrites.Count != 0) &&
			   (line_count < MAX_CONCURRENT_LINES))
		{
			string current_line = m_PendingWrites.Dequeue();
			send_string += current_line + LINE_SEPERATOR;
			line_count++;

			// Ignore keeps frequent ping, sync and aim traffic out of the log.
			if (!Ignore(current_line))
			{
				Debug.Log(PrependID("WriteSocket() Adding line " + line_count + ": " + current_line));
			}
		}

		// write it
		try
		{
			byte[] buffer = Encoding.UTF8.GetBytes(send_string);
			// Counted before BeginWrite so the decrement in Thread_WriteComplete balances it.
			m_CurrentWrites++;
			m_Socket.GetStream().BeginWrite(buffer, 0, buffer.Length, Thread_WriteComplete, m_Socket);
			return true;
		}
		catch (Exception ex)
		{
			Debug.LogError(PrependID("WriteSocket() failed: " + ex.GetType() + " thrown while writing -> " + ex.Message));
			if (null != SocketErrorEvent)
			{
				SocketErrorEvent(SocketErrorType.WriteFailed);
			}
			return false;
		}
	}

	/// <summary>
	/// Ids only grow until RealClose, which also clears the map, so Dictionary.Add never meets a
	/// duplicate key.
	/// </summary>
	private int RegisterCallback(Callback<NetworkException, JSONObject> callback)
	{
		m_RequestCounter++;
		m_PendingRequests.Add(m_RequestCounter, callback);
		return m_RequestCounter;
	}

	private bool Ignore(string data)
	{
		// Matches substrings anywhere in the text, so a quoted "ds" or "da" used as a value or key
		// also hides the message.
		return data.Contains("system.ping") ||
			   data.Contains("\"ds\"") ||
			   data.Contains("system.echo") ||
			   data.Contains("darturn.playfieldSync") ||
			   data.Contains("\"da\"") ||
			   data.Contains("network.test");
	}

	////////////////////////////////
	//		  Events		  	  //
	////////////////////////////////

	// match events
    public delegate void MatchAddResponse();
	public delegate void MatchAddFailedResponse(string code, string message);

	public delegate void MatchMadeResponse(string gameId, string playfield, string type, JSONObject data, int allInReward, string newHost);
    public delegate void MatchTimeoutResponse();
    public delegate void MatchErrorResponse(string message);
    public delegate void MatchWaitResponse();
	public delegate void MatchMadeFailedResponse(string code, string message);

	// challenge events
	public delegate void ChallengeRequest(string userID, string groupId);
    public delegate void ChallengeTimeout();
    public delegate void ChallengeReject(string userID);
    public delegate void ChallengeChallengerGone(string userID);
    public delegate void ChallengeWait(string userID);
    public delegate void ChallengeChallengerPlaying(string userID);

	/// <summary>
	/// Every SocketErrorType comes through this one event; handlers run on the main thread in every
	/// raising path shown.
	/// </summary>
	public static event SocketError SocketErrorEvent;
	public static event MatchAddResponse MatchAddResponseEvent;
	public static event MatchAddFailedResponse MatchAddFailedResponseEvent;
	public static event MatchMadeResponse MatchMadeResponseEvent;
	public static event MatchTimeoutResponse MatchTimeoutResponseEvent;
	public static event MatchErrorResponse MatchErrorResponseEvent;
	public static event MatchWaitResponse MatchWaitResponseEvent;
	public static event MatchMadeFailedResponse MatchMadeFailedResponseEvent;
	public static event SyncResponse SyncResponseEvent;
	public static event SyncReflectResponse SyncReflectResponseEvent;
	public static event SyncFailedResponse SyncFailedResponseEvent;
    public static event EchoResponse EchoResponseEvent;
	public static event PlayfieldSyncResponse PlayfieldSyncResponseEvent;
	public static event ShotResponse ShotResponseEvent;
	public static event AimResponse AimResponseEvent;
	public static event DarturnGetResponse DarturnGetResponseEvent;
	public static event DarturnGetFailedResponse DarturnGetFailedResponseEvent;
    public static event DarturnTurnStartResponse DarturnTurnStartResponseEvent;
    public static event DarturnTurnEndResponse DarturnTurnEndResponseEvent;
	public static event DarturnStartResponse DarturnStartResponseEvent;
	public static event DarturnEndResponse DarturnEndResponseEvent;
    public static event DarturnTaunt DarturnTauntEvent;
    public static event DarturnWaiting DarturnWaitingEvent;
    public static event DarturnRivalDisconnectedResponse DarturnRivalDisconnectedEvent;
	public static event DarturnRivalReconnectedResponse DarturnRivalReconnectedEvent;

	public static event QueueLocalUsers QueueLocalUsersEvent;
	public static event PresenceConnected PresenceConnectedEvent;
	public static event PresenceDisconnected PresenceDisconnectedEvent;
	public static event UserConnected UserConnectedEvent;
	public static event UserDisconnected UserDisconnectedEvent;
	public static event UserStatus UserStatusEvent;
	public static event StatusGet StatusGetEvent;
	public static event ChallengeRequest ChallengeRequestEvent;
	public static event ChallengeReject ChallengeRejectEvent;
	public static event ChallengeChallengerGone ChallengeChallengerGoneEvent;
	public static event ChallengeWait ChallengeWaitEvent;
	public static event ChallengeChallengerPlaying ChallengeChallengerPlayingEvent;

	public static event GroupChatRecieved GroupChatRecievedEvent;
	public static event GroupChatHistoryRecieved GroupChatHistoryRecievedEvent;
	public static event GroupUserLeft GroupUserLeftEvent;
	public static event GroupUserStatus GroupUserStatusEvent;
	public static event GroupUserStatus GroupUsersStatusEvent;
	public static event GroupMembersUpdateUpdate GroupMemberUpdateEvent;

	/// <summary>
	/// NoToken comes from a failed token fetch, TimedOut from SocketConnectTimeout, NotConnected
	/// from WriteSocket and NetworkCheck, ConnectFailed from a connect exception or failed
	/// EndConnect, and WriteFailed from a failed batch write.
	/// </summary>
	public enum SocketErrorType
	{
		NoToken,
		TimedOut,
		NotConnected,
		ConnectFailed,
		WriteFailed
	}

	// It's likely we'll want to do something different when initial connection fails versus when the socket dies after being up
	public delegate void SocketError(SocketErrorType errType);

	// sync events

	public delegate void SyncResponse(string gameID, JSONObject state);
    public delegate void SyncReflectResponse(JSONObject state);
	public delegate void SyncFailedResponse(string code, string message);
    public delegate void EchoResponse(JSONObject state);
	public delegate void PlayfieldSyncResponse(string gameID, JSONObject state);
	public delegate void ShotResponse(string gameID, Vector3 shoot);
	public delegate void AimResponse(string gameID, float percent, float angle);

	// darturn events
	public delegate void DarturnGetResponse(string gameID, JSONObject data);
	public delegate void DarturnGetFailedResponse(string code, string message);

	public delegate void DarturnTurnStartResponse(string gameID, JSONObject state);
	public delegate void DarturnTurnEndResponse(string gameID, JSONObject state);
	public delegate void DarturnTaunt(string gameID, string message);

	public delegate void DarturnWaiting(string gameID);

	public delegate void DarturnRivalDisconnectedResponse(string gameID, long timeoutMS);
    public delegate void DarturnRivalReconnectedResponse(string gameID);

	// darturn events
	public delegate void DarturnStartResponse(string gameID);
	public delegate void DarturnEndResponse(string gameID, bool quit, string winner, string reason, int darbles, int xp);

	// user events
	public delegate void QueueLocalUsers(string[] userIDs);
	public delegate void PresenceConnected(string userID);
	public delegate void PresenceDisconnected(string userID);
	public delegate void UserConnected(string userID);
	public delegate void UserDisconnected(string userID);
	public delegate void UserStatus(string userID, string status);
	public delegate void StatusGet(GarnoRio.UserStatus[] statuses);

	// group events
	public delegate void GroupChatRecieved(JSONObject json, string groupId);
	public delegate void GroupChatHistoryRecieved(JSONObject json);
	public delegate void GroupUserLeft(JSONObject json);
	public delegate void GroupUserStatus(JSONObject json);
	public delegate void GroupUsersOnline(JSONObject json);
	public delegate void GroupMembersUpdateUpdate(JSONObject json);

	////////////////////////////////
	//		  Networking	      //
	////////////////////////////////

	const uint MAX_WRITES = 1;
	const uint MAX_CONCURRENT_LINES = 10;
    const uint MAX_RECENT_EVENTS = 5;
	/// <summary>
	/// Sent lines end in "\r\n"; the read side splits only on '\n'.
	/// </summary>
	const string LINE_SEPERATOR = "\r\n";
	/// <summary>
	/// Passed with m_LastPingTime to NetworkManager.CheckLatency.
	/// </summary>
	const ulong LATENCY_LIMIT = 1000L;

	/// <summary>
	/// Same field name WriteSocket adds when a callback is given.
	/// </summary>
	const string FIELD_PROMISE = "_pt";
	const string FIELD_DATA = "data";
	const string FIELD_EVENT = "event";
	const string FIELD_ERROR = "error";
	const string FIELD_INPUTS = "inputs";
	const string FIELD_SYNC_POWER = "p";
	const string FIELD_SYNC_ANGLE = "a";
	const string FIELD_USER_ID = "userId";
	const string FIELD_ID = "id";
	const string FIELD_STATUS = "status";
	const string FIELD_STATUSES = "statuses";
	const string FIELD_OFFLINE = "offline";
	const string FIELD_PLAYING = "playing";
	const string FIELD_OPPONENT_ID = "opponentId";
	const string FIELD_MESSAGE = "message";
	const string FIELD_MEMBER = "member";
	const string FIELD_MEMBERS = "members";

	/// <summary>
	/// Runs on the main thread from Update. A reply without "event" or "e" is dropped without being
	/// recorded. A reply whose "_pt" matches a pending request goes only to that callback and
	/// returns early, skipping the broadcast events and the recent-event record. Any other type is
	/// switched on; unknown types do nothing but are still recorded.
	/// </summary>
	private void HandleResponse(JSONObject replyJson)
	{
		if (null == replyJson || replyJson.IsNull)
		{
			Debug.LogError(PrependID("SocketManager::HandleResponse -> replyJson is NULL!"));
			return;
		}
		
		if (!Ignore(replyJson.ToString()))
		{
			Debug.Log(PrependID("readSocket: " + replyJson));
		}

		string eventType = replyJson.Get("event", string.Empty);
		if (string.IsNullOrEmpty(eventType))
		{
			eventType = replyJson.Get("e", string.Empty);
		}

		if (string.IsNullOrEmpty(eventType))
		{
			// error?
			return;
		}

		// -1 marks a reply that carries no request id.
		int pt = replyJson.Get(FIELD_PROMISE, -1);
		int id = pt;
		if (pt >= 0 && m_PendingRequests.ContainsKey(id))
		{
			Callback<NetworkException, JSONObject> callback = m_PendingRequests[id];

			// An "error" reply gives the callback a NetworkException built from the whole reply;
			// "network.test" gets the whole reply; anything else gets only the "data" field, or
			// nullJO when it is missing.
			if (eventType == "error")
			{
				// error
				if (null != callback)
				{
					callback(new NetworkException(replyJson), null);
				}
			}
			else if (eventType == "network.test")
			{
				// allow clients to get the full response of the network.ping
				if (null != callback)
				{
					callback(null, replyJson);
				}
			}
			else
			{
				// success
				if (null != callback)
				{
					callback(null, replyJson.Get(FIELD_DATA, JSONObject.nullJO));
				}
			}

			// remove pending request
			m_PendingRequests.Remove(id);
			return;
		}

		// filter by event type
		JSONObject problemJson = new JSONObject(JSONObject.Type.OBJECT);
		switch (eventType)
		{
			case "cyvavel.connect":
				if (null != mConnectCallback)
				{
					// The salt is read only while a SetupSocket callback is pending; with none,
					// m_Salt keeps its earlier value.
					m_Salt = replyJson.Get("lgc", string.Empty); // get salt hash
					mConnectCallback(IsConnected());
					mConnectCallback = null;
				}
				break;

		    // match events
		    case "match.add":
				if (null != MatchAddResponseEvent)
				{
		            MatchAddResponseEvent();
		        }
		        break;
		    case "match.made":
				if (null != MatchMadeResponseEvent)
		        {
		            // The all-in reward is allInReward's "cyvavel" value, or 0 when absent; a
		            // friendRewards entry keyed by the current user's uid is passed to
		            // CGlobals.AddPrendingFriendReward.
		            int allInDarbs = 0;
		            
					JSONObject jo_allInRewards = replyJson.Get("allInReward", JSONObject.nullJO);
					if (false == jo_allInRewards.IsNull)
		            {
						allInDarbs = jo_allInRewards.Get("cyvavel", 0);
		            }

					JSONObject jo_friendRewards = replyJson.Get("friendRewards", JSONObject.nullJO);
					if (false == jo_friendRewards.IsNull && jo_friendRewards.HasField(User.Me.Uid))
					{
						CGlobals.AddPrendingFriendReward(jo_friendRewards.Get(User.Me.Uid, 0));
					}

					// Missing fields arrive as null arguments rather than "INVALID".
					MatchMadeResponseEvent(replyJson.HasField("gameId") ? replyJson.GetField("gameId").str : null,
										   replyJson.HasField("fieldId") ? replyJson.GetField("fieldId").str : null, 
										   replyJson.HasField("type") ? replyJson.GetField("type").str : null,
										   replyJson.HasField("player2Info") ? replyJson.GetField("player2Info") : null,
		                                   allInDarbs,
		                                   replyJson.HasField("newHost") ? replyJson.GetField("newHost").str : null);

                    AddProblemField(replyJson, problemJson, "gameId");
                    AddProblemField(replyJson, problemJson, "fieldId");
                    AddProblemField(replyJson, problemJson, "type");
                    AddProblemField(replyJson, problemJson, "player2Info");
                }
		        break;
		    case "match.timeout":
				if (null != MatchTimeoutResponseEvent)
		        {
		            MatchTimeoutResponseEvent();
		        }
		        break;
		    case "match.error":
				if (null != MatchErrorResponseEvent)
		        {
					MatchErrorResponseEvent(replyJson.Get("data", "INVALID"));
		        }
		        break;
		    case "match.wait":
				if (null != MatchWaitResponseEvent)
		        {
		            MatchWaitResponseEvent();
		        }
		        break;

		    // darTurn events
		    case "darturn.get":
				if (null != DarturnGetResponseEvent)
		        {
		            DarturnGetResponseEvent(replyJson.Get("gameId", "INVALID"), replyJson.Get("data", new JSONObject()));
					AddProblemField(replyJson, problemJson, "gameId");
                    AddProblemField(replyJson, problemJson, "data");
                }
		        break;
		    case "darturn.turnStart":
				if (null != DarturnTurnStartResponseEvent)
		        {
		            DarturnTurnStartResponseEvent(replyJson.Get("gameId", "INVALID"), replyJson.Get("data", new JSONObject()));
					AddProblemField(replyJson, problemJson, "gameId");
					AddProblemField(replyJson, problemJson, "data");
                }
		        break;
		    case "darturn.turnEnd":
				if (null != DarturnTurnEndResponseEvent)
		        {
		            DarturnTurnEndResponseEvent(replyJson.Get("gameId", "INVALID"), replyJson.Get("data", new JSONObject()));
					AddProblemField(replyJson, problemJson, "gameId");
					AddProblemField(replyJson, problemJson, "data");
                }
		        break;
		    case "darturn.start":
				if (null != DarturnStartResponseEvent)
		        {
		            DarturnStartResponseEvent(replyJson.Get("gameId", "INVALID"));
					AddProblemField(replyJson, problemJson, "gameId");
                }
		        break;
		    case "darturn.end":
				if (null != DarturnEndResponseEvent)
				{
					JSONObject jo = replyJson.Get("data", new JSONObject());
					bool quit = jo.Get("quit", false);
                    // Winner and reason come from data.winner; when the winner is not the current
                    // user the loserReward is used instead of reward.
                    string winner = jo.Get("winner", new JSONObject()).Get("oid", "INVALID");
                    string reason = jo.Get("winner", new JSONObject()).Get("reason", "INVALID");
                    string prizeType = "reward";
                    JSONObject reward = jo.Get("winner", new JSONObject()).Get("reward", new JSONObject());
                    if (winner != User.Me.Uid)
                    {
                        prizeType = "loserReward";
                        reward = jo.Get("winner", new JSONObject()).Get("loserReward", new JSONObject());
                    }
                    // Falls back to "premium" when "cyvavel" is zero or negative: a loserReward of
                    // {"premium":3} gives 0 from "cyvavel" and then 3 darbles.
                    int darbles = reward.Get("cyvavel", 0);
                    if (darbles <= 0)
                    {
                        darbles = reward.Get("premium", 0);
                    }
					int xp = reward.Get("exp", 0);

					DarturnEndResponseEvent(replyJson.Get("gameId", "INVALID"), quit, winner, reason, darbles, xp);

					AddProblemField(replyJson, problemJson, "gameId");
                    AddProblemField(replyJson, problemJson, "data");
					if (winner == "INVALID")
						AddProblemField(replyJson, problemJson, "winner");
					if (reason == "INVALID")
						AddProblemField(replyJson, problemJson, "reason");
					// Recorded under "reward" or "loserReward", whichever was used, when it has
					// neither currency field.
					if (false == reward.HasField("cyvavel") && false == reward.HasField("premium"))
						AddProblemField(replyJson, problemJson, prizeType);
				}
                break;

		    // darturn playfield events
			case "ds":
				if (null != SyncResponseEvent)
			    {
                    SyncResponseEvent(replyJson.Get("g", "INVALID"), replyJson.Get("d", new JSONObject()));
                    AddProblemField(replyJson, problemJson, "g");
                    AddProblemField(replyJson, problemJson, "d");
                }
			    break;
		    case "darturn.playfieldSync": 
				if (null != PlayfieldSyncResponseEvent)
		        {
		            PlayfieldSyncResponseEvent(replyJson.Get("gameId", "INVALID"), replyJson.Get("data", new JSONObject()));
					AddProblemField(replyJson, problemJson, "gameId");
					AddProblemField(replyJson, problemJson, "data");
                }
		        break;
		    case "darturn.rivalDisconnect":
				if (null != DarturnRivalDisconnectedEvent)
		        {
					DarturnRivalDisconnectedEvent(replyJson.Get("gameId", "INVALID"), replyJson.Get("reconnectTimeout", (long)0));
                    AddProblemField(replyJson, problemJson, "gameId");
                    AddProblemField(replyJson, problemJson, "reconnectTimeout");
                }
		        break;
			case "darturn.rivalReconnect":
				if (null != DarturnRivalReconnectedEvent)
				{
					DarturnRivalReconnectedEvent(replyJson.Get("gameId", "INVALID"));
                    AddProblemField(replyJson, problemJson, "gameId");
                }
				break;
               
			case "da":
				if (null != AimResponseEvent)
				{
					// The power "p" is read as an integer, turned into a string and passed to
					// NetworkRigidbodyManager.StringDeserializeFloat; the angle "a" is read
					// directly.
					int piss = replyJson.Get("d", new JSONObject()).Get("p", 0);
					float precent = NetworkRigidbodyManager.StringDeserializeFloat(piss + "");
					AimResponseEvent( replyJson.Get("g", "INVALID"), precent, replyJson.Get("d", new JSONObject()).Get("a", 0));

					AddProblemField(replyJson, problemJson, "g");
					AddProblemField(replyJson, problemJson, "d");
					if (replyJson.HasField("d"))
					{
						JSONObject field = replyJson.GetField("d");
						AddProblemField(field, problemJson, FIELD_SYNC_POWER);
						AddProblemField(field, problemJson, FIELD_SYNC_ANGLE);
					}
				}
				break;
			case "darturn.syncReflect":
				if (null != SyncReflectResponseEvent)
				{
					SyncReflectResponseEvent(replyJson.Get("data", new JSONObject()));

					AddProblemField(replyJson, problemJson, "data");
				}
				break;
            case "system.echo":
                if (null != EchoResponseEvent)
                {
                    EchoResponseEvent(replyJson.Get(FIELD_DATA, new JSONObject()));
                }
                break;
            case "darturn.shot":
				if (null != ShotResponseEvent)
				{
					// Missing coordinates default to 0.
					Vector3 shoot = new Vector3(replyJson.Get(FIELD_DATA, new JSONObject()).Get("x", 0f),
														replyJson.Get(FIELD_DATA, new JSONObject()).Get("y", 0f),
														replyJson.Get(FIELD_DATA, new JSONObject()).Get("z", 0f));
					ShotResponseEvent(replyJson.Get("gameId", "INVALID"), shoot);
					AddProblemField(replyJson, problemJson, "gameId");
					if (replyJson.HasField("data"))
					{
						JSONObject field = replyJson.GetField("data");
						AddProblemField(field, problemJson, "x");
						AddProblemField(field, problemJson, "y");
						AddProblemField(field, problemJson, "z");
					}
				}
				break;
            case "darturn.taunt":
				if (null != DarturnTauntEvent)
                {
					DarturnTauntEvent(replyJson.Get("gameId", "INVALID"), replyJson.Get("data", new JSONObject()).Get("message", "INVALID"));
                    AddProblemField(replyJson, problemJson, "gameId");
                    AddProblemField(replyJson, problemJson, "data");
                }
                break;
            case "darturn.waiting":
				if (null != DarturnWaitingEvent)
                {
					DarturnWaitingEvent(replyJson.Get("gameId", "INVALID"));
                    AddProblemField(replyJson, problemJson, "gameId");
                }
                break;
				
		    // user events
			case "queue.localUsers":
                if (null != QueueLocalUsersEvent)
                {
					// A missing "userIds" gives an empty array, so the event gets an empty string
					// array.
					List<JSONObject> list = replyJson.Get("userIds", JSONObject.arr).list;
                    string[] userIDs = new string[list.Count];

                    for (int i = 0; i < list.Count; i++)
                    {
						userIDs[i] = list[i].str;
                    }

                    QueueLocalUsersEvent(userIDs);

                    AddProblemField(replyJson, problemJson, "userIds");
                }
                break;
		    case "presence.connected": 
				if (null != PresenceConnectedEvent)
		        {
					PresenceConnectedEvent(replyJson.Get(FIELD_USER_ID, "INVALID"));
                    AddProblemField(replyJson, problemJson, FIELD_USER_ID);
                }
		        break;
		    case "presence.disconnected": 
				if (null != PresenceDisconnectedEvent)
		        {
					PresenceDisconnectedEvent(replyJson.Get(FIELD_USER_ID, "INVALID"));
                    AddProblemField(replyJson, problemJson, FIELD_USER_ID);
                }
		        break;
		    case "user.connect": 
				if (null != UserConnectedEvent)
		        {
					UserConnectedEvent(replyJson.Get(FIELD_USER_ID, "INVALID"));
                    AddProblemField(replyJson, problemJson, FIELD_USER_ID);
                }
		        break;
		    case "user.disconnect": 
				if (null != UserDisconnectedEvent)
		        {
					UserDisconnectedEvent(replyJson.Get(FIELD_USER_ID, "INVALID"));
                    AddProblemField(replyJson, problemJson, FIELD_USER_ID);
                }
		        break;
		    case "user.status":
				if (null != UserStatusEvent)
		        {
					UserStatusEvent(replyJson.Get(FIELD_USER_ID, "INVALID"), replyJson.Get(FIELD_STATUS, "offline"));
                    AddProblemField(replyJson, problemJson, FIELD_USER_ID);
                }
		        break;
		    case "status.get": 
				if (null != StatusGetEvent)
		        {
					JSONObject jsonArr = replyJson.Get(FIELD_STATUSES, JSONObject.arr);
					int count = jsonArr.list.Count;

					GarnoRio.UserStatus[] statues = new GarnoRio.UserStatus[count];
		            for (int i = 0; i < count; i++)
		            {
		                JSONObject us = jsonArr.list[i];
		                // Any status except "offline" counts as online, and "playing" or "waiting"
		                // counts as playing; a missing status reads "INVALID", giving online true
		                // and playing false.
		                statues[i] = new GarnoRio.UserStatus
		                {
							UserID = us.Get(FIELD_ID, "INVALID"),
							Online = (us.Get(FIELD_STATUS, "INVALID")) != FIELD_OFFLINE,
							Playing = (us.Get(FIELD_STATUS, "INVALID")) == FIELD_PLAYING || (us.Get(FIELD_STATUS, "INVALID")) == "waiting"
		                };
		            }

		            StatusGetEvent(statues);
                    AddProblemField(replyJson, problemJson, FIELD_STATUSES);
                }
		        break;
		    case "challenge.request":
				if (null != ChallengeRequestEvent)
		        {
					// A missing groupId is passed as an empty string, not "INVALID".
					ChallengeRequestEvent(replyJson.Get("opponentId", "INVALID"), replyJson.Get("groupId", string.Empty));
                    AddProblemField(replyJson, problemJson, FIELD_OPPONENT_ID);
                }
		        break;
		    case "challenge.reject":
				if (null != ChallengeRejectEvent)
		        {
					ChallengeRejectEvent(replyJson.Get("challengedId", "INVALID"));
                    AddProblemField(replyJson, problemJson, "challengedId");
                }
		        break;
		    case "challenge.challengerGone":
				if (null != ChallengeChallengerGoneEvent)
		        {
					ChallengeChallengerGoneEvent(replyJson.Get("opponentId", "INVALID"));
                    AddProblemField(replyJson, problemJson, FIELD_OPPONENT_ID);
                }
		        break;
		    case "challenge.wait":
				if (null != ChallengeWaitEvent)
		        {
					ChallengeWaitEvent(replyJson.Get("challengedId", "INVALID"));
                    AddProblemField(replyJson, problemJson, FIELD_OPPONENT_ID);
                }
		        break;
		    case "challenge.challengerPlaying":
				if (null != ChallengeChallengerPlayingEvent)
		        {
					ChallengeChallengerPlayingEvent(replyJson.Get("opponentId", "INVALID"));
                    AddProblemField(replyJson, problemJson, FIELD_OPPONENT_ID);
                }
		        break;

			case "group.message":
				// A group.message that carries a "status" field raises no event, though it is
				// still recorded as a recent event.
				if (replyJson.HasField(FIELD_STATUS))
					break;
				
				if (null != GroupChatRecievedEvent)
				{
					GroupChatRecievedEvent(replyJson.Get("message", JSONObject.obj), replyJson.Get("groupId", "INVALID"));
					AddProblemField(replyJson, problemJson, FIELD_MESSAGE);
				}
				break;
			case "group.messageList":
				if (null != GroupChatHistoryRecievedEvent)
				{
					GroupChatHistoryRecievedEvent(replyJson.Get(FIELD_DATA, JSONObject.arr));
					AddProblemField(replyJson, problemJson, FIELD_DATA);
				}
				break;
			case "group.memberUpdate":
				if (null != GroupMemberUpdateEvent)
                {
					GroupMemberUpdateEvent(replyJson);
                    AddProblemField(replyJson, problemJson, FIELD_MEMBERS);
                }
				break;
            case "group.userLeft":
                if (null != GroupUserLeftEvent)
                {
					GroupUserLeftEvent(replyJson.Get("member", JSONObject.obj));
                    AddProblemField(replyJson, problemJson, FIELD_MEMBER);
                }
                break;
            case "group.userStatus":
                if (null != GroupUserStatusEvent)
                {
					GroupUserStatusEvent(replyJson);
					AddProblemField(replyJson, problemJson, FIELD_MEMBER);
                }
                break;
			case "group.usersOnline":
				if (null != GroupUsersStatusEvent)
				{
					GroupUsersStatusEvent(replyJson);
					AddProblemField(replyJson, problemJson, FIELD_MEMBERS);
				}
				break;

            case "system.ping": 
		        // Only checks latency when a ping was sent since the last CloseSocket.
		        if (m_LastPingTime != 0)
		        {
		            NetworkManager.CheckLatency(m_LastPingTime, LATENCY_LIMIT);
		        }
		        break;

            case FIELD_ERROR:
                // Only "error" replies that matched no pending request reach here.
                ErrorSorter(replyJson);
                break;
        }

        // events before crash crittercism handler
        if (null != m_EventsBeforeCrash)
        {
            // Trims down to 4 before adding, so at most MAX_RECENT_EVENTS types are held.
            while (m_EventsBeforeCrash.Count >= MAX_RECENT_EVENTS)
            {
                m_EventsBeforeCrash.Dequeue();
            }
            m_EventsBeforeCrash.Enqueue(eventType);
        }

		// debug helper for live server
		if (null != problemJson && null != problemJson.keys && problemJson.keys.Count > 0)
		{
            Debug.LogError(PrependID("PROBLEMS FOR: " + eventType + "\n" + problemJson));
		}
	}

	/// <summary>
	/// Switch for handling live.server error processing for "error" events.
	/// </summary>
	private void ErrorSorter(JSONObject reply)
	{
        // A reply naming the failed command under inputs.cmd goes to that command's failure event
        // with its code and message; unknown commands are ignored. Otherwise, when "event" is
        // "error", the reply's action and notify fields decide what happens. A reply typed only
        // through "e" fails that test and is just logged.
        if (reply.HasField(FIELD_INPUTS) && reply.GetField(FIELD_INPUTS).HasField("cmd"))
        {
            switch (reply.GetField(FIELD_INPUTS).Get("cmd", string.Empty))
            {
                case "match.add":
					if (null != MatchAddFailedResponseEvent)
					{
						MatchAddFailedResponseEvent(reply.Get("code", "INVALID"), reply.Get("message", "INVALID"));
					}
                    break;
                case "match.made":
					if (null != MatchMadeFailedResponseEvent)
					{
						MatchMadeFailedResponseEvent(reply.Get("code", "INVALID"), reply.Get("message", "INVALID"));
					}
                    break;
                case "darturn.sync":
					if (null != SyncFailedResponseEvent)
					{
						SyncFailedResponseEvent(reply.Get("code", "INVALID"), reply.Get("message", "INVALID"));
					}
                    break;

                case "darturn.get":
					if (null != DarturnGetFailedResponseEvent)
					{
						DarturnGetFailedResponseEvent(reply.Get("code", "INVALID"), reply.Get("message", "INVALID"));
					}
                    break;
            }
        }
        else if (reply.Get(FIELD_EVENT, string.Empty) == FIELD_ERROR)
        {
			string code = reply.Get("code", "error-code");
            string message = reply.Get("data", "error-message");
            string action = reply.Get("action", "default");
			string notify = reply.Get("notify", string.Empty);

            // Built but not run here: a popup gets it through PopupManager.SpawnDialog, and every
            // other notify value runs it at once.
            Callback action_cb = () =>
			{
				switch (action)
				{
					case "fatalFail":
						Application.Quit();
					break;
					case "gotoLobby":
						LevelTransitionManager.Instance.LoadScene("Lobby");
					break;
					case "restartSocket":
						// reconnect
						ClearLiveHost();
						// Drops the cached token, closes at once while keeping this instance and
						// Instance, clears m_IsDying so the new socket can ping and send its own
						// disconnect, then reconnects with no callback.
						CloseSocket(true, true);
						m_IsDying = false;
						SetupSocket();
					break;
					case "restartScene":
						// restart scene
						LevelTransitionManager.Instance.LoadScene(Application.loadedLevelName, false, true);
					break;
					case "log": 
						Debug.LogWarning("Recoverable socket error: " + code + " -> " + message);
					break;
					// An unknown action is logged and the game leaves for the lobby with PopScene.
					default:
						Debug.LogWarning(PrependID("Unhandled error action \"" + action + "\" received from live server."));
						LevelTransitionManager.Instance.PopScene("Lobby");
					break;
				}
			};
	        switch (notify)
	        {
		        // spawn a popup
		        case "popup":
					PopupManager.SpawnDialog(code, message, new KeyValuePair<string, Callback>(null, action_cb));
		        break;

				// no notification, just do the action on its own
				default:
					// Any notify value other than "popup", including none, logs the error and runs
					// the action straight away.
					Debug.LogError(PrependID("Live Server Error -> " + code + ": " + message));
					action_cb();
		        break;
	        }
        }
        else
        {
            Debug.LogError(PrependID("Unhandled error from live server -> " + reply));
        }
	}

	/// <summary>
	/// Example: a reply without "gameId" adds "gameId":"null" to the problem object; fields that
	/// are present add nothing.
	/// </summary>
	private void AddProblemField(JSONObject replyJson, JSONObject problemJson, string field)
	{
		if (!replyJson.HasField(field))
		{
			problemJson.AddField(field, "null");
		}
	}

	/// <summary>
	/// A coroutine for monitoring the network.
	/// </summary>
	private IEnumerator NetworkCheck()
	{
		// Checks every 2 seconds while SocketReady and raises NotConnected on each failed check,
		// so a dead socket keeps reporting until RealClose clears SocketReady.
		while (SocketReady)
		{
			if (!IsConnected() && null != SocketErrorEvent)
			{
				SocketErrorEvent(SocketErrorType.NotConnected);
			}
			yield return new WaitForSeconds(2);
		}
	}

	private IEnumerator SocketConnectTimeout(float timeoutTime)
	{
		yield return new WaitForSeconds(timeoutTime);

		// Runs once; a connection that succeeded meanwhile raises nothing.
		if (!IsConnected() && null != SocketErrorEvent)
        {
            SocketErrorEvent(SocketErrorType.TimedOut);
        }
	}

	/// <summary>
	/// Writes directly rather than through m_PendingWrites, without "mn", "_pt" or salt, so it goes
	/// out ahead of any queued line; it counts in m_CurrentWrites, so queued lines wait until it
	/// completes.
	/// </summary>
	private void SendOnConnect()
	{
		JSONObject message = new JSONObject();

		// initial connection message
		message.AddField("cmd", "cyvavel.connect");
		message.AddField("session", UserPreferences.Session);
		message.AddField("version", CVersion.GetBundleVersion());
		message.AddField("authToken", m_AuthToken);
		message.AddField("userId", User.Me.Uid);
		message.AddField("bundleId", Application.bundleIdentifier);
		if (DataStore.Has<string>("groupId"))
		{
			message.AddField("groupId", DataStore.Get<string>("groupId"));
		}
		message.AddField("pict", User.Me.PictURL);
		message.AddField("name", User.Me.Name);
		message.AddField("locale", Localization.Get("Flag"));

		// write it
		try
		{
			byte[] buffer = Encoding.UTF8.GetBytes(message.ToString(false) + LINE_SEPERATOR);
			m_CurrentWrites++;
			m_Socket.GetStream().BeginWrite(buffer, 0, buffer.Length, Thread_WriteComplete, m_Socket);

			Debug.Log(PrependID("SendOnConnect() -> " + message.ToString(false)));
		}
		catch (Exception ex)
		{
			Debug.LogError(PrependID(ex.GetType() + " caught while sending cyvavel.connect message to the server. ex = " + ex.Message));
		}
	}

	/// <summary>
	/// The inner loop sends an unsalted ping every 15 seconds while connected and not dying; when
	/// that fails it waits 10 seconds and tries again, ending only when SocketReady is false after
	/// that wait.
	/// </summary>
	private IEnumerator SendPing()
	{
        do
        {
            while (IsConnected() && !m_IsDying)
            {
                // The system.ping reply handler passes this to the latency check.
                m_LastPingTime = DateTimeExtensions.uTimeStamp();

                JSONObject ping = new JSONObject();
                ping.AddField("cmd", "system.ping");

                WriteSocket(ping, null, false);
                yield return new WaitForSeconds(15);
            }
            yield return new WaitForSeconds(10);
        }
        while (SocketReady);
    }

	////////////////////////////////
	//		  Threads             //
	////////////////////////////////

    // Callbacks
	///<summary>
	/// Called when the asyncronous socket connection completes.
	///<summary>
	void Thread_SocketConnected(IAsyncResult result)
	{
		// Runs on a thread-pool thread; it only sets fields and starts the read thread, and queues
		// everything touching Unity through RunInUnityThread.
		bool connected = false;
		if (null != m_Socket.Client)
		{
			try
			{
				// finish connection
				m_Socket.EndConnect(result);
				connected = true;
			}
			catch (Exception)
			{
				connected = false;
			}
		}

		if (connected)
		{
			SocketReady = true;

			// A read thread still alive from an earlier connection is reused, so only one reads at
			// a time.
			if (null == m_ReadThread || !m_ReadThread.IsAlive)
			{
				// start read thread
				m_ReadThread = new Thread( Thread_ReadLoop );
				m_ReadThread.Start();
			}
			
			// do some main thread stuff
			RunInUnityThread(delegate
			{
				// stop connect timeout
				StopAllCoroutines();

				// begin sending data
				SendOnConnect();

				// start being paranoid
				StartCoroutine(NetworkCheck());
				// The queued action runs on the next Update: StopAllCoroutines ends the connect
				// timeout and any earlier NetworkCheck or SendPing, so each of these runs once per
				// connection, and the connect message goes out before any queued writes.
				StartCoroutine(SendPing());
			});
		}
		else
		{
			// Clearing host and token makes the next SetupSocket fetch fresh ones over HTTP.
			SocketReady = false;
			m_LiveHost = null;
			m_AuthToken = null;

			RunInUnityThread(delegate
			{
				if (null != mConnectCallback)
		        {
					// SocketReady is false, so this reports false.
					mConnectCallback(IsConnected());
					mConnectCallback = null;
		        }

				if (null != SocketErrorEvent)
				{
					SocketErrorEvent(SocketErrorType.ConnectFailed);
				}

                Debug.LogError(PrependID("Socket connection error"));
			});
		}
	}

	void Thread_WriteComplete(IAsyncResult result)
	{
		// Runs on a thread-pool thread; the decrement lets the next Update or WriteSocket start
		// another batch.
		m_CurrentWrites--;
		
		if (null == m_Socket)
		{
			return;
		}
		if (null == m_Socket.GetStream())
		{
			return;
		}
		
		m_Socket.GetStream().EndWrite(result);
	}

	/// <summary>
	/// Runs on its own thread: the inner loop reads whatever is available every 100 ms while
	/// connected and turns whole lines into JSONObjects; the outer loop waits a second between
	/// tries and keeps the thread alive while SocketReady holds.
	/// </summary>
	void Thread_ReadLoop()
	{
		RunInUnityThread(delegate
		{
			Debug.Log(PrependID("-- Network Read Thread started."));
		});

		ReadBlock block = new ReadBlock();

		// allow everything to soft close
		do
		{
			// inner read loop
			while (IsConnected())
			{
				try
				{
					// only do a read if there is at least one character in the socket buffer
					while (m_Socket.GetStream().DataAvailable)
					{
						// Read is only reached when data is available, and returns at most 1024
						// bytes per call.
						int bytesReceived = m_Socket.GetStream().Read(block.Buffer, 0, block.Size);
						string readText = Encoding.UTF8.GetString(block.Buffer, 0, bytesReceived);
                        block.AppendCurrent(readText);
					}

					// process read output and generate json objects
					if (block.LineQueue.Count != 0)
					{
						lock (m_PendingResponses)
						{
                        while (block.LineQueue.Count != 0)
                        {
                            // Lines are parsed on this thread while holding the lock, and Update
                            // handles them later on the main thread.
                            m_PendingResponses.Enqueue(new JSONObject(block.LineQueue.Dequeue(), false));
                        }
						}
					}

					//let Unity idle
					Thread.Sleep(100);
				}
				catch (Exception ex)
				{
					// Errors are logged through the main thread and the read is retried after 250
					// ms while the socket still counts as connected.
					RunInUnityThread(delegate
					{
						Debug.LogWarning(PrependID("Exception caught in Read Thread: " + ex));
					});
					Thread.Sleep(250); //not idle if writing
				}
			}

			RunInUnityThread(delegate
			{
				Debug.Log(PrependID("-- Network Read waiting."));
			});
			// After RealClose clears SocketReady, this one-second pause is what the thread waits
			// out before it ends.
			Thread.Sleep(1000);

		} while (SocketReady);

		RunInUnityThread(delegate
		{
			Debug.Log(PrependID("-- Network Read Thread stopped."));
		});
	}

}
