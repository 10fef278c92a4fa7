/*
 * Measures socket round-trip performance by sending a start command, then numbered test packets,
 * then a stop command, and folding the server's replies into one results object. FixedUpdate sends
 * while the socket is connected. HandleResponse takes each reply or timeout, and TimeoutCheckLoop
 * sweeps unanswered packets every second; all three share the send-timestamp table. A run ends
 * when successes plus failures reach PacketCount. Progress goes out through static delegates that
 * every tester shares.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SocketSpeedTester : CBaseComponent
{
    public class OverallResults
    {
        public uint Successes = 0;
        public uint Failures = 0;
        public long Duration = 0;
        public long AvgDelay = 0;
        public float AvgCPS = 0;
        public float AvgBPS = 0;
        public float AvgSize = 0;
        public long MaxDelay = 0;
    }

    public delegate void TestSentEvent(uint testsSent, uint totalPacketCount);
    public delegate void TestResultsUpdatedEvent(OverallResults results, uint totalPacketCount);
    public delegate void TestFinishedEvent();

    public static TestSentEvent OnTestSentEvent;
    public static TestResultsUpdatedEvent OnTestResultsUpdatedEvent;
    public static TestFinishedEvent OnTestFinishedEvent;

    public bool Testing { get { return m_Started; } }
    
    public uint PacketCount = 250;
    public float PacketTimeout = 15;
    public bool DestroyOnFinish = true;
    /// <summary>
    /// Maps packet number to local send time. An entry leaves when its reply is matched or the
    /// sweep times it out, so the keys are the packets still outstanding.
    /// </summary>
    private readonly Dictionary<uint, long> m_SendTimestamps = new Dictionary<uint, long>();
    private OverallResults m_Results = new OverallResults();
    private uint m_PacketsSent = 0;

    /// <summary>
    /// FixedUpdate moves through these in order: m_ShouldStart requests a run, m_AttemptedStart
    /// marks the start command as written, and m_Started is set once the server has answered it.
    /// </summary>
    private bool m_ShouldStart = false;
    private bool m_AttemptedStart = false;
    private bool m_Started = false;

    /// <summary>
    /// The test does not begin until StartTest is called.
    /// </summary>
    public static SocketSpeedTester CreateSocketSpeedTest(uint sendCount)
    {
        var go = new GameObject("SocketSpeedTester", typeof(SocketSpeedTester));
        var script = go.GetComponent<SocketSpeedTester>();
        script.PacketCount = sendCount;


        return script;
    }

    public void StartTest()
    {
        if (m_Started) return;

        m_ShouldStart = true;

        StartCoroutine(TimeoutCheckLoop());
    }

    IEnumerator TimeoutCheckLoop()
    {
        while(m_ShouldStart)
        {
            var currentTimestamp = DateTimeExtensions.TimeStamp();
            // Iterates over a copy because timed-out keys are removed inside the loop.
            foreach(var packetNum in new List<uint>(m_SendTimestamps.Keys))
            {
                var sendTimestamp = m_SendTimestamps[packetNum];
                var delay = currentTimestamp - sendTimestamp;
                // Times are in milliseconds, so the default PacketTimeout of 15 fails a packet
                // that has been outstanding 15000 ms or more.
                if(delay >= PacketTimeout * 1000)
                {
                    Debug.Log("Packet " + packetNum + " timed out after " + delay + "ms.");

                    m_SendTimestamps.Remove(packetNum);
                    // A null reply takes HandleResponse's failure branch, so a timeout counts
                    // toward completion like an answer.
                    HandleResponse(new NetworkException(JSONObject.nullJO), null);
                }
            }

            yield return new WaitForSeconds(1);
        }
    }

    void FixedUpdate()
    {
        if(SocketManager.Instance && SocketManager.Instance.IsConnected())
        {
            if (m_ShouldStart && !m_AttemptedStart)
            {
                Debug.Log("SocketSpeedTester.Start() -> Planning to send "+PacketCount+" test packages.");
                m_PacketsSent = 0;
                m_SendTimestamps.Clear();
                m_Results = new OverallResults();

                var json = JSONObject.obj;
                json.AddField("cmd", "network.test");

                json.AddField("test", "start");
                json.AddField("device", SystemInfo.deviceModel);
                json.AddField("wifi", Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork);
                SocketManager.Instance.WriteSocket(json, (ex, jsonResult) => 
                {
                    // A null result clears m_AttemptedStart so the start command is written again
                    // on a later step.
                    if (jsonResult != null)
                    { 
                        m_Started = true;
                    }
                    else
                    {
                        m_AttemptedStart = m_Started = false;
                    }
                }, true);

                m_AttemptedStart = true;
            }
            else if (m_Started && m_PacketsSent < PacketCount)
            {
                // Throttles sending against resolved replies: with 4 resolved the limit is 5, so
                // packet 6 goes out and then sending pauses until another reply or timeout. With
                // none resolved the first packet passes, since 0 is not greater than 0.
                if (m_PacketsSent > (m_Results.Successes + m_Results.Failures) * 1.25f)
                    return;



                var json = JSONObject.obj;
                json.AddField("cmd", "network.test");

                json.AddField("test", "run");
                var state = "";
                // The leading packet number lets the echoed data be matched to its send time; the
                // random segments after it only vary the packet size.
                state += m_PacketsSent + "~";
                for (int k = 0; k < CRandomizer.nRandomInRange(10, 30); k++)
                {
                    state += k + "&";
                    state += CRandomizer.rRandomInRange(-2.25f, 2.25f).Round(0.001f) + "|";
                    state += CRandomizer.rRandomInRange(-4.5f, 4.5f).Round(0.001f) + "&";
                    int extra = CRandomizer.nRandomInRange(0, 5);
                    for (int k2 = 0; k2 < extra; k2++)
                    {
                        state += CRandomizer.strGetRandom(5, 10) + "|";
                    }
                    state += "^";
                }

                json.AddField("state", state);
                SocketManager.Instance.WriteSocket(json, HandleResponse, true);

                m_SendTimestamps.Add(m_PacketsSent, DateTimeExtensions.TimeStamp());

                m_PacketsSent++;

                if(OnTestSentEvent != null)
                    OnTestSentEvent(m_PacketsSent, PacketCount);

                // Stop is sent with the last packet, not after the last reply, so late replies and
                // timeouts are still counted afterwards.
                if (m_PacketsSent == PacketCount)
                {
                    Debug.Log("SocketSpeedTester.FixedUpdate() -> All " + PacketCount + " packages sent.");

                    var complete = JSONObject.obj;
                    complete.AddField("cmd", "network.test");
                    complete.AddField("test", "stop");
                    SocketManager.Instance.WriteSocket(complete, null, true);
                }
            }
        }
    }

    void HandleResponse(NetworkException ex, JSONObject json)
    {
        try
        {
            if (json != null)
            {
                var dataString = json.Get("data", string.Empty);
                uint packageNumber = 0;
                // If the part before the first tilde is missing or not numeric, it is logged and
                // counted as a failure.
                if (UInt32.TryParse(dataString.Split('~')[0], out packageNumber))
                {
                    long now = DateTimeExtensions.TimeStamp();
                    // A number with no recorded send time, such as one the sweep already removed,
                    // throws here and the catch counts it as a failure.
                    long sent = m_SendTimestamps[packageNumber];
                    long diff = now - sent;

                    long serverDuration = json.Get("duration", 0u);
                    float cps = json.Get("cps", 0.0f);
                    float bps = json.Get("bps", 0.0f);
                    float size = json.Get("size", 0.0f);

                    m_Results.Successes++;
                    // Duration keeps the longest duration the server reported, not a sum.
                    m_Results.Duration = Math.Max(m_Results.Duration, serverDuration);
                    m_Results.MaxDelay = Math.Max(m_Results.MaxDelay, diff);
                    // Running mean: old × (n−1)/n + sample/n. An average of 100 ms and a second
                    // delay of 200 ms give 100 × 1/2 + 200/2 = 150 ms.
                    m_Results.AvgDelay = (long)(m_Results.AvgDelay * ((float)(m_Results.Successes - 1) / m_Results.Successes) + (diff / (float)m_Results.Successes));
                    m_Results.AvgCPS = (m_Results.AvgCPS * ((float)(m_Results.Successes - 1) / m_Results.Successes) + (cps / m_Results.Successes));
                    m_Results.AvgBPS = (m_Results.AvgBPS * ((float)(m_Results.Successes - 1) / m_Results.Successes) + (bps / m_Results.Successes));
                    m_Results.AvgSize = size / m_Results.Successes;

                    m_SendTimestamps.Remove(packageNumber);
                }
                else
                {
                    Debug.LogError("Couldn't parse PackageNumber out of response data!\n" + json.ToString(true));
                    m_Results.Failures++;
                }
            }
            else
            {
                m_Results.Failures++;
            }
        }
        catch (Exception e)
        {
            Debug.LogError("SocketSpeedTester.HandleResponse() -> Exception caught while trying to parse data.\nEx: "+e+"\nJSON: "+json);
            m_Results.Failures++;
        }

        if(OnTestResultsUpdatedEvent != null)
            OnTestResultsUpdatedEvent(m_Results, PacketCount);

        if (m_Results.Successes + m_Results.Failures >= PacketCount)
        {
            // Clearing the flags stops sending, ends the timeout sweep and lets StartTest begin a
            // new run.
            m_Started = false;
            m_AttemptedStart = false;
            m_ShouldStart = false;

            var msg = "= = = Socket Speed Test Results = = =\n"
                + "   Successful Tests: " + m_Results.Successes + " of " + PacketCount + "\n"
                + "   Test Duration: " + m_Results.Duration + "ms\n"
                + "   Average Test Size: " + m_Results.AvgSize + " bytes\n"
                + "   Average Delay: " + m_Results.AvgDelay + "ms {Max: " + m_Results.MaxDelay + "ms}\n"
                + "   Average Commands/Sec: " + m_Results.AvgCPS + "\n"
                + "   Average Bytes/Sec: " + m_Results.AvgBPS;
            // Warns when the maximum exceeds 1.5 times the average: an average of 200 ms with a
            // maximum of 320 ms gives 120 > 100.
            if(m_Results.MaxDelay - m_Results.AvgDelay > m_Results.AvgDelay * 0.5f)
                Debug.LogWarning(msg);
            else
                Debug.Log(msg);

            if(OnTestFinishedEvent != null)
                OnTestFinishedEvent();
            if (DestroyOnFinish)
                Destroy(_gameobject);
        }
    }
}
