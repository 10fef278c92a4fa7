/*
 * Coordinates networked physics for all NetworkRigidbody objects. The sending client serializes
 * the regular bodies 20 times a second while physics is active, and at once when the active player
 * launches or a special fires with sendOnTrigger. Receivers buffer incoming sync messages and pass
 * their states to the bodies, one per sync period while SyncLock is off, and only flag messages
 * while it is on. A Master client also sends changed playfield bodies at the same rate, and
 * received playfield syncs are applied on arrival. Each message is JSON whose "rb" field holds a
 * compact string of body IDs, x and z in thousandths, and flag tokens.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;

public class NetworkRigidbodyManager : MonoBehaviour
{
    public const float MAX_BUFFER_TIME = 3f;
    /// <summary>
    /// Gives TimePerSync = 1/20 = 0.05 s, which is set in Awake.
    /// </summary>
    private const uint SYNCS_PER_SECOND = 20;
    /// <summary>
    /// Each body is written as id&amp;x|z&amp;flags&amp;, and bodies are joined by ^, so flag
    /// tokens must not contain |, &amp; or ^.
    /// </summary>
    private const string SUB_FIELD_SEPARATOR = "|";
    private const string FIELD_SEPARATOR = "&";
    private const string ELEMENT_SEPARATOR = "^";

    public static NetworkRigidbodyManager Instance = null;

    /// <summary>
    /// Sender makes this client serialize the regular bodies; SyncLock limits receivers to
    /// flag-only messages.
    /// </summary>
    public bool Sender = false,
                SyncLock = true;

    public float TimePerSync = 0;
    public uint BufferMin = SYNCS_PER_SECOND;
    /// <summary>
    /// True when this manager has no buffered message and no regular body has states left;
    /// playfield bodies are not checked.
    /// </summary>
    public bool QueueEmpty
    {
        get { return m_SyncQueue.Count == 0 && m_Rigidbodies.TrueForAll(nrb => !nrb.HasStates); }
    }
    public int QueueLength
    {
        get { return m_SyncQueue.Count; }
    }

    /// <summary>
    /// Master sends the playfield sync, independently of Sender.
    /// </summary>
    public bool Master = false;

    private float m_ElapsedTime = 0f,
                  m_PFElapsedTime = 0f; // secondary timer for playfield objects; this is "only" to make the code more legible.
    /// <summary>
    /// Set on the sender by a launch or a special fire, and cleared by Reset; receivers force it
    /// off every step.
    /// </summary>
    private bool m_PhysicsActive = false;
    private readonly List<NetworkRigidbody> m_Rigidbodies = new List<NetworkRigidbody>();
    private readonly List<NetworkRigidbody> m_PlayfieldRigidbodies = new List<NetworkRigidbody>();

    /// <summary>
    /// MinValue means no sync has been timed since startup or the last turn start, so the next
    /// interval is not averaged.
    /// </summary>
    private DateTime m_LastReceived = DateTime.MinValue;
    private double m_AvgTransmissionTime = 0d;
    private double m_AvgProcessTime = 0d;
    private int m_SyncsReceived = 0;

    /// <summary>
    /// Sequence number stamped as "o" on each sent sync.
    /// </summary>
    private uint m_Order = 0;
    private readonly Dictionary<int, NetworkRigidbody> m_RigidbodyMap = new Dictionary<int, NetworkRigidbody>();
    private readonly Dictionary<int, NetworkRigidbody> m_PlayfieldRigidbodyMap = new Dictionary<int, NetworkRigidbody>();
    private readonly Queue<JSONObject> m_SyncQueue = new Queue<JSONObject>();

    /// <summary>
    /// The "o" of every processed state, in processing order, for GetReceivedOrder.
    /// </summary>
    private List<UInt32> m_ReceivedOrder = new List<UInt32>();

    private void Awake()
    {
        // The last manager to wake becomes Instance. ObjectCount restarts, so bodies that start
        // afterwards take IDs from 0.
        Instance = this;
        NetworkRigidbody.ObjectCount = 0;

        SocketManager.SyncResponseEvent += HandleSyncResponseEvent;
        SocketManager.PlayfieldSyncResponseEvent += HandlePlayfieldSyncResponseEvent;
        ShooterInput.ShooterLaunchedEvent += HandleShooterLaunchedEvent;
        Special.SpecialFiredEvent += HandleSpecialFiredEvent;
        SocketManager.DarturnTurnStartResponseEvent += HandleDarturnTurnStartResponse;

        TimePerSync = 1f / ((float)SYNCS_PER_SECOND);
        // Timers start at a full period, so the first active step sends at once, since 0.05 plus
        // fixedDeltaTime already exceeds 0.05.
        m_ElapsedTime = TimePerSync;
        m_PFElapsedTime = TimePerSync;
    }

    private void FixedUpdate()
    {
        if (Sender)
        {
            if (m_PhysicsActive)
            {
                m_ElapsedTime += Time.fixedDeltaTime;

                // At most one sync per fixed step; leftover time carries over.
                if (m_ElapsedTime > TimePerSync)
                {
                    m_ElapsedTime -= TimePerSync;
                    SerializeRigidbodies();
                }
            }
            else
            {
                // Zeroed while idle, so after activation the next timed sync waits a full period.
                m_ElapsedTime = 0f;
            }
        }
        else
        {
            m_PhysicsActive = false;

            if (!SyncLock)
            {
                m_ElapsedTime += Time.fixedDeltaTime;

                // Time is spent in whole periods even when nothing is queued. States therefore
                // play at most 20 per second, and no time builds up while the queue is empty.
                while (m_ElapsedTime > TimePerSync)
                {
                    m_ElapsedTime -= TimePerSync;

					if (m_SyncQueue.Count != 0)
					{
	                    // Play a sync state every [TIME_PER_TRANSMIT] seconds
	                    ProcessState(m_SyncQueue.Dequeue());
					}
                }
            }
            else if (m_SyncQueue.Count > 0)
            {
                // While locked, only a flag message ("t" = "f") at the head of the queue is
                // played, one per step. A state message at the head stays there until the lock is
                // lifted, and messages without "t" count as state messages.
                if (m_SyncQueue.Peek().Get("t", "s") == "f")
                {
                    ProcessState(m_SyncQueue.Dequeue());
                }
            }
            else
            {
                m_ElapsedTime = 0f;
            }
        }


        // The master sends playfield changes on its own timer, whatever its Sender role.
        if (Master)
        {
            m_PFElapsedTime += Time.fixedDeltaTime;

            if (m_PFElapsedTime > TimePerSync)
            {
                m_PFElapsedTime -= TimePerSync;
                SerializePlayfieldRigidbodies();
            }
        }
    }

    private void OnDestroy()
    {
        SocketManager.SyncResponseEvent -= HandleSyncResponseEvent;
        SocketManager.PlayfieldSyncResponseEvent -= HandlePlayfieldSyncResponseEvent;
        SocketManager.DarturnTurnStartResponseEvent -= HandleDarturnTurnStartResponse;
        Special.SpecialFiredEvent -= HandleSpecialFiredEvent;
        ShooterInput.ShooterLaunchedEvent -= HandleShooterLaunchedEvent;

        NetworkRigidbody.ObjectCount = 0;
    }

    /// <summary>
    /// Stops every regular body; playfield bodies are left alone.
    /// </summary>
    public void SleepAll()
    {
        foreach (NetworkRigidbody rb in m_Rigidbodies)
        {
            rb.GetCachedComponent<Rigidbody>().angularVelocity = Vector3.zero;
            rb.GetCachedComponent<Rigidbody>().velocity = Vector3.zero;
            rb.GetCachedComponent<Rigidbody>().Sleep();
        }
    }

    /// <summary>
    /// Every body goes into the list, but the map keeps the first body for each ID and logs an
    /// error for later ones. Incoming states for that ID therefore reach only the first body.
    /// </summary>
    public void AddRigidbody(NetworkRigidbody rb)
    {
        m_Rigidbodies.Add(rb);
        if (!m_RigidbodyMap.ContainsKey(rb.ID))
        {
            m_RigidbodyMap.Add(rb.ID, rb);
        }
        else
        {
            Debug.LogError("Adding NetworkRigidbody twice:" + rb.ID);
        }
    }

    public void RemoveRigidbody(NetworkRigidbody rb)
    {
        m_RigidbodyMap.Remove(rb.ID);
        m_Rigidbodies.Remove(rb);
    }

    /// <summary>
    /// Marks the body as playfield, so its flags and replay work on any client.
    /// </summary>
    public void AddPlayfieldRigidbody(NetworkRigidbody rb)
    {
        rb.PlayfieldType = true;

        m_PlayfieldRigidbodies.Add(rb);
        if (!m_PlayfieldRigidbodyMap.ContainsKey(rb.ID))
        {
            m_PlayfieldRigidbodyMap.Add(rb.ID, rb);
        }
        else
        {
            Debug.LogError("Adding NetworkRigidbody twice:" + rb.ID);
        }
    }

    public void RemovePlayfieldRigidbody(NetworkRigidbody rb)
    {
        m_PlayfieldRigidbodyMap.Remove(rb.ID);
        m_PlayfieldRigidbodies.Remove(rb);
    }

    /// <summary>
    /// Clears buffered messages, sets this client's role and stops sending until the next launch or
    /// special. Regular bodies drop their states and flags.
    /// </summary>
    public void Reset(bool sender)
    {
        m_SyncQueue.Clear();

        Instance.Sender = sender;
        Instance.m_PhysicsActive = false;
        foreach (NetworkRigidbody rb in m_Rigidbodies)
        {
            rb.Reset();
        }
    }

    /// <summary>
    /// Builds a state message without sending it or using an order number; serialization still
    /// clears the bodies' pending flags.
    /// </summary>
    public JSONObject GetGameState()
    {
        return SerializeRigidbodies(false);
    }

    /// <summary>
    /// Lists the received order numbers and wraps in asterisks any number that is not one more than
    /// the last in-sequence number. For 0,1,3,2 the output is "&lt;game
    /// id&gt;:0,1,******3******,2,".
    /// </summary>
    public string GetReceivedOrder()
    {
        string output = GameManager.Instance.Game.id + ":";
        int expected = -1;

        m_ReceivedOrder.ForEach(num =>
            {
                if (num == expected + 1)
                {
                    expected++;
                    output += num + ",";
                }
                else
                {
                    output += "******" + num + "******,";
                }
            }
        );

        return output;
    }

    #region optimized string sync
    /// <summary>
    /// Playfield bodies are included only while NeedsPlayfieldSync is set, and the flag is cleared
    /// as they are collected; all regular bodies are considered. A body that has not moved and has
    /// no flags is skipped.
    /// </summary>
    private string StringSerializeRigidbodies(bool isPlayfield)
    {
        string serializedRigidbodies = string.Empty; //each nrb's serialization will be split by "^"

        List<NetworkRigidbody> rbs;

        if (isPlayfield)
        {
            rbs = new List<NetworkRigidbody>();

            for (int i = 0; i < m_PlayfieldRigidbodies.Count; i++)
            {
                NetworkRigidbody nrb = m_PlayfieldRigidbodies[i];

                if (nrb.NeedsPlayfieldSync)
                {
                    nrb.NeedsPlayfieldSync = false;
                    rbs.Add(nrb);
                }
            }
        }
        else
        {
            rbs = m_Rigidbodies;
        }

        foreach (NetworkRigidbody rb in rbs)
        {
            if (!rb.HasMoved && rb.Flags.Count == 0) continue;
            // Body 7 at x 1.2345, z -0.5 with flags scored and 3 becomes "7&1234|-500&scored|3&^".
            // With no movement the position field is empty: "7&&scored|3&^".
            string serRB = ""; //id&x|y|z&flag0|flag1|flag2

            // 1. Serialize the id
            serRB += rb.ID + FIELD_SEPARATOR;  // 1-3 digits

            // 2. Serialize the position
            if (rb.HasMoved)
            {
                Vector3 position = rb.GetCachedComponent<Transform>().position;

                serRB += StringSerializeFloat(position.x) + SUB_FIELD_SEPARATOR + StringSerializeFloat(position.z);
            }

            serRB += FIELD_SEPARATOR;

            // 3. Check for flags
            if (rb.Flags.Count != 0)
            {
                string flags = string.Empty;
                for (int i = 0; i < rb.Flags.Count; i++)
                {
                    flags += rb.Flags[i];

                    if (i + 1 < rb.Flags.Count)
                    {
                        flags += SUB_FIELD_SEPARATOR;
                    }
                }

                serRB += flags + FIELD_SEPARATOR;
                // Flags are sent once and then cleared.
                rb.ClearFlags();
            }

            serializedRigidbodies += serRB + ELEMENT_SEPARATOR;
        }

        return serializedRigidbodies;
    }

    /// <summary>
    /// Each element is split into ID, position and flags, and elements with an unknown or
    /// unparsable ID are skipped. If the position is missing or unreadable, the body's current
    /// position is passed on, so every state carries a definite position. y always comes from the
    /// local transform.
    /// </summary>
    private void StringDeserializeRigidbodies(string rigidbodiesStr, bool isPlayfield)
    {
        Dictionary<int, NetworkRigidbody> rbDict = isPlayfield ? m_PlayfieldRigidbodyMap : m_RigidbodyMap;

        if (string.IsNullOrEmpty(rigidbodiesStr)) return;

        string[] nrbs = rigidbodiesStr.Split(ELEMENT_SEPARATOR.ToCharArray());
        for (int i = 0; i < nrbs.Length; i++)
        {
            // The trailing ^ leaves an empty last element.
            if (nrbs[i].Length == 0) continue;

            string[] nrb_fields = nrbs[i].Split(FIELD_SEPARATOR.ToCharArray());

            int id = 0;
            if (int.TryParse(nrb_fields[0], out id) && rbDict.ContainsKey(id) && nrb_fields.Length >= 2)
            {
                Vector3 position = Vector3.zero;
                bool pos = false;
                // Empty tokens are dropped, so an empty position field gives no entries and pos
                // stays false.
                string[] positionStr = nrb_fields[1].Split(SUB_FIELD_SEPARATOR.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                float x, z;
                if (positionStr.Length >= 2 &&
                    TryStringDeserializeFloat(positionStr[0], out x) &&
                    TryStringDeserializeFloat(positionStr[1], out z))
                {
                    position = new Vector3(x, 0, z);
                    pos = true;
                }

                List<string> flags = new List<string>();
                if (nrb_fields.Length >= 3)
                {
                    flags.AddRange(nrb_fields[2].Split(SUB_FIELD_SEPARATOR.ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
                }

                NetworkRigidbody rb = rbDict[id];

                if (pos)
                {
                    position.y = rb.GetCachedComponent<Transform>().position.y;
                }
                else
                {
                    position = rb.GetCachedComponent<Transform>().position;
                }

                rb.SetRigidbody(position, flags.ToArray());
            }
        }
    }

    /// <summary>
    /// Keeps three decimals by truncating toward zero: 1.2345 becomes "1234" and -0.0009 becomes
    /// "0".
    /// </summary>
    public static string StringSerializeFloat(float f)
    {
        return ((int)(f * 1000)).ToString();
    }

    /// <summary>
    /// int.Parse throws on malformed input; the deserializer uses TryStringDeserializeFloat
    /// instead.
    /// </summary>
    public static float StringDeserializeFloat(string s)
    {
        int log = int.Parse(s);
        float value = (float)log / 1000f;
        return value;
    }

    private static bool TryStringDeserializeFloat(string s, out float value)
    {
        int log;
        if (!int.TryParse(s, out log))
        {
            value = 0f;
            return false;
        }
        value = (float)log / 1000f;
        return true;
    }

    /// <summary>
    /// "t" = "s" marks a state message; only sent messages take an order number.
    /// </summary>
    public JSONObject SerializeRigidbodies(bool send = true)
    {
        JSONObject json = new JSONObject();
        json.AddField("rb", StringSerializeRigidbodies(false));
        json.AddField("t", "s");

        if (send)
        {
            json.AddField("o", m_Order++);
            DarturnNet.Sync(GameManager.Instance.GameID, json);
        }

        return json;
    }

    /// <summary>
    /// "t" = "f" lets receivers play this message while SyncLock is on.
    /// </summary>
    public JSONObject SerializeRigidbodiesForFlags()
    {
        JSONObject json = new JSONObject();
        json.AddField("rb", StringSerializeRigidbodies(false));
        json.AddField("t", "f");

        json.AddField("o", m_Order++);
        DarturnNet.Sync(GameManager.Instance.GameID, json);

        return json;
    }

    /// <summary>
    /// Returns null and sends nothing when no playfield body changed. The message has no "o" or
    /// "t", so ProcessState records it with order 0.
    /// </summary>
    private JSONObject SerializePlayfieldRigidbodies(bool send = true)
    {
        JSONObject json = new JSONObject();
        string serializedPFRigidbodies = StringSerializeRigidbodies(true);
        if (serializedPFRigidbodies.Length > 0)
        {
            json.AddField("rb", serializedPFRigidbodies);

            if (send)
            {
                DarturnNet.PlayfieldSync(GameManager.Instance.GameID, json);
            }

            return json;
        }

        return null;
    }

    /// <summary>
    /// Requires an "rb" field. The timing average moves halfway toward each new sample: an average
    /// of 4 ms and a 2 ms run give 3 ms.
    /// </summary>
    public void ProcessState(JSONObject state, bool isPlayfield = false)
    {
        if (state == null)
        {
            Debug.LogError("NetworkRigidbodyManager.ProcessState() -> state was NULL");
            return;
        }

        DateTime profileStart = DateTime.UtcNow;
        JSONObject rbs = state.GetField("rb");
        if (rbs == null)
        {
            Debug.LogError("NetworkRigidbodyManager.ProcessState() -> state did not contain \"rb\"\n" + state);
            return;
        }

        m_ReceivedOrder.Add(state.Get("o", (UInt32)0));

        string serializedRigidbodies = rbs.str;
        StringDeserializeRigidbodies(serializedRigidbodies, isPlayfield);

        m_AvgProcessTime += (DateTime.UtcNow - profileStart).TotalMilliseconds;
        m_AvgProcessTime /= 2.0;
    }
    #endregion

    /// <summary>
    /// Messages for any other game ID are dropped.
    /// </summary>
    private void HandleSyncResponseEvent(string gameID, JSONObject state)
    {
        if (gameID != GameManager.Instance.GameID)
        {
            Debug.LogError("darturn.sync ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
            return;
        }

        // The first sync after startup or a turn start only sets the timestamp.
        bool startup = m_LastReceived == DateTime.MinValue;
        DateTime now = DateTime.UtcNow;
        double ms = (now - m_LastReceived).TotalMilliseconds;
        m_LastReceived = now;

        m_SyncsReceived++;
        // After 3 syncs averaging 40 ms, a 60 ms gap gives (3*40 + 60) / 4 = 45 ms.
        if (!startup)
        {
            // Formula for calculating a new average:
            // new_avg = ((prev_avgs_applied * prev_avg) + new_value) / prev_avgs_applied
            m_AvgTransmissionTime = (((m_SyncsReceived - 1) * m_AvgTransmissionTime) + ms) / m_SyncsReceived;
        }

        // if we're the sender, then this state has already been processed discard it
        if (!Sender)
        {
            m_SyncQueue.Enqueue(state);
        }
    }

    /// <summary>
    /// Playfield states skip the buffer and reach the bodies as soon as they arrive.
    /// </summary>
    private void HandlePlayfieldSyncResponseEvent(string gameID, JSONObject state)
    {
        if (gameID != GameManager.Instance.GameID)
        {
            Debug.LogError("darturn.playfieldSync ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
            return;
        }

        ProcessState(state, true);
    }

    private void HandleDarturnTurnStartResponse(string gameID, JSONObject state)
    {
        if (gameID != GameManager.Instance.GameID)
        {
            Debug.LogError("darturn.turnStart ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
            return;
        }

        // Calculate the transmit delay
        float avgTT = Mathf.Clamp(((1f/6f) * Mathf.Abs((float)m_AvgTransmissionTime)) + 10f, 10f, 60f); // clamped between 10 and 60
        Instance.BufferMin = (uint)(Mathf.RoundToInt(avgTT));
        
        Debug.Log("Average Transmission Time:" + m_AvgTransmissionTime);
        Debug.Log("Average Process Time:" + m_AvgProcessTime);
        Debug.Log("Buffer Min:" + avgTT);

        // Restarts interval timing so the gap across the turn change is not averaged.
        m_LastReceived = DateTime.MinValue;
    }

    private void HandleShooterLaunchedEvent(ShooterInput sender, Vector3 launchVector)
    {
        // Only the active player's launch counts. A sync goes out at once so receivers get the
        // launch without waiting for the timer.
        if (Sender && sender.gameObject == GameManager.Instance.GetActivePlayer().gameObject)
        {
            m_PhysicsActive = true;
            SerializeRigidbodies();
        }
    }

    private void HandleSpecialFiredEvent(bool sendOnTrigger)
    {
        if (Sender && sendOnTrigger)
        {
            m_PhysicsActive = true;
            SerializeRigidbodies();
        }
    }
}
