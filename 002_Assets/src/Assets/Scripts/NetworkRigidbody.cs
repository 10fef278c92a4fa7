/*
 * Keeps one physics body in step across clients. On the sending side the body records event flags,
 * and NetworkRigidbodyManager packs them into sync messages. On the receiving side, states (a
 * position plus flags) arrive through SetRigidbody and FixedUpdate replays them at the manager's
 * sync rate, moving the transform and zeroing velocity. Each body registers with the manager in
 * Start, in either the playfield set or the regular set, and unregisters in OnDestroy. Every fixed
 * step it also tracks whether the body has come to rest and damps bodies that are nearly still.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;

public class NetworkRigidbody : CBaseComponent
{
    /// <summary>
    /// Applied once per fixed step in the near-rest band, so after 10 steps a velocity keeps about
    /// 60% of its value (0.95^10 ≈ 0.60).
    /// </summary>
    private const float DAMPING_FACTOR = 0.95f;

    /// <summary>
    /// If this stays at -1, Start assigns the next ObjectCount value; a preset value is kept. The
    /// manager matches incoming states to bodies by this ID.
    /// </summary>
    public int ID = -1;

    /// <summary>
    /// Selects the playfield set in the manager, and lets this body record flags and replay states
    /// whatever the Sender role is.
    /// </summary>
    public bool PlayfieldType = false;

    /// <summary>
    /// The manager serializes playfield bodies only while this is set, and clears it each time it
    /// collects them.
    /// </summary>
    public bool NeedsPlayfieldSync = false;

    public bool IsSleeping
    {
        get;
        private set;
    }

    /// <summary>
    /// Compares only x and z with m_LastPosition, using Mathf.Approximately. Vertical motion is
    /// ignored, which matches the sync format, since it carries no y.
    /// </summary>
    public bool HasMoved
    {
        get { return !Mathf.Approximately(_transform.position.x, m_LastPosition.x) || !Mathf.Approximately(_transform.position.z, m_LastPosition.z); }
    }

    /// <summary>
    /// True while received states are still waiting; the manager's QueueEmpty checks this on every
    /// regular body.
    /// </summary>
    public bool HasStates
    {
        get { return m_StateQueue.Count != 0; }
    }

    /// <summary>
    /// Outgoing flag tokens, each a keyword followed by its arguments. The manager sends and clears
    /// them during serialization, and WaitAndDie waits for them to drain.
    /// </summary>
    public readonly List<string> Flags = new List<string>();

    /// <summary>
    /// Shared counter that hands out IDs in the order bodies run Start. NetworkRigidbodyManager
    /// resets it to 0 in Awake and OnDestroy.
    /// </summary>
    public static int ObjectCount = 0;

    /// <summary>
    /// Chosen in Start from the components attached to the object; only Shooter changes how replay
    /// behaves.
    /// </summary>
    private enum BodyType
    {
        Shooter, Darble, Obstacle,
        Max,

        Nil = -1
    }

    /// <summary>
    /// Received states in arrival order. SetRigidbody fills the queue and FixedUpdate consumes it.
    /// </summary>
    private Queue<State> m_StateQueue = new Queue<State>();
    private Vector3 m_LastPosition = Vector3.zero;
    private bool m_DestroyWhenEmpty = false;
    /// <summary>
    /// Set when another body's katamariAbsorb flag takes this one, so that WaitAndDie leaves the
    /// object alive.
    /// </summary>
    private bool m_DontDestroy = false;
    private BodyType m_Type = BodyType.Nil;

    /// <summary>
    /// Counts consecutive fixed steps below both sleep thresholds.
    /// </summary>
    private int m_SleepFrames = 0;
    /// <summary>
    /// Replay time accumulator, spent in chunks of TimePerSync.
    /// </summary>
    private float m_ElapsedTime;

    // Deserialized state
    internal struct State
    {
        /// <summary>
        /// The position is nullable so a state can carry flags only, but SetRigidbody always fills
        /// it.
        /// </summary>
        internal Vector3? position;
        internal string[] flags;
    }

    private void Start()
    {
        // Without a manager the component disables itself, so neither sleep tracking nor replay
        // runs. OnDestroy still checks for a manager before unregistering.
        if (NetworkRigidbodyManager.Instance == null)
        {
            enabled = false;
            return;
        }

        // Player is checked before Darble, so an object that has both counts as a Shooter.
        if (_gameobject.GetComponent<Player>() != null)
        {
            m_Type = BodyType.Shooter;
        }
        else if (_gameobject.GetComponent<Darble>() != null)
        {
            m_Type = BodyType.Darble;
        }
        else
        {
            m_Type = BodyType.Obstacle;
        }

        // The counter advances even for preset IDs. If the first body to start has ID 5 preset,
        // the next automatic ID is 1.
        if (ID == -1)
        {
            ID = ObjectCount;
        }

        ObjectCount++;

        if (PlayfieldType)
        {
            NetworkRigidbodyManager.Instance.AddPlayfieldRigidbody(this);
        }
        else
        {
            NetworkRigidbodyManager.Instance.AddRigidbody(this);
        }
    }

    private void FixedUpdate()
    {
        // Assumes a Rigidbody on the same object. The sleep check uses three bands. Below both
        // thresholds, the step counts toward sleep and IsSleeping turns true on the third
        // consecutive step. Below three times both thresholds, velocities are damped but the count
        // and IsSleeping stay as they are. Otherwise the body is awake and the count restarts.
        Rigidbody rb = _gameobject.GetComponent<Rigidbody>();

        // sleeping check //
        if (rb.angularVelocity.magnitude < Constants.ANGULAR_SLEEP &&
            rb.velocity.magnitude < Constants.SLEEP)
        {
            m_SleepFrames++;

            IsSleeping = m_SleepFrames > 2;
        }
        else if (rb.angularVelocity.magnitude < Constants.ANGULAR_SLEEP * 3 &&
                 rb.velocity.magnitude < Constants.SLEEP * 3)
        {
            rb.velocity *= DAMPING_FACTOR;
            rb.angularVelocity *= DAMPING_FACTOR;
        }
        else
        {
            IsSleeping = false;
            m_SleepFrames = 0;
        }
        //////////////////// sleeping check //

        if (NetworkRigidbodyManager.Instance != null && (!NetworkRigidbodyManager.Instance.Sender || PlayfieldType))
        {
            // Interpolation
            m_ElapsedTime += Time.fixedDeltaTime;

            // With TimePerSync at 0.05 s and a 0.02 s fixed step, one state is applied on the
            // third step (0.06 > 0.05) and 0.01 s carries over. Time keeps building while the
            // queue is empty, so states that arrive after a gap are applied back to back until the
            // banked time is spent.
            while (m_StateQueue.Count != 0 && m_ElapsedTime > NetworkRigidbodyManager.Instance.TimePerSync)
            {
                // Flags are handled before the move, so their handlers see the body at its
                // previous position.
                State state = m_StateQueue.Dequeue();

                // handle flags
                ProcessFlags(state.flags);

                // handle position
                if (state.position.HasValue)
                {
                    Vector3 pos = state.position.Value;
                    // Only x and z come from the network; height stays local.
                    pos.y = _transform.position.y;

                    // shooter sets fake velocoity [hack]
                    if (m_Type == BodyType.Shooter)
                    {
                        // FakeVelocity is the displacement over one sync step and is not divided
                        // by time. A move from (0,y,0) to (1,y,2) gives (1,0,2).
                        _gameobject.GetComponent<Player>().FakeVelocity = pos - _transform.position;
                    }

                    _transform.position = pos;
                }

                // Zeroing velocity stops local physics from carrying the body away from the
                // replayed positions between states.
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;

                m_ElapsedTime -= NetworkRigidbodyManager.Instance.TimePerSync;
            }

            // A body marked by DestroyWhenEmpty is destroyed only after every buffered state has
            // been played.
            if (m_DestroyWhenEmpty && m_StateQueue.Count == 0)
            {
                StartCoroutine(WaitAndDie());
            }
        }
        else
        {
            // Outside replay, which means regular bodies on the sender, the timer is zeroed so no
            // time is banked.
            m_ElapsedTime = 0f;
        }
    }

    /// <summary>
    /// Absorbed bodies are not destroyed here. Others wait frame by frame until Flags is emptied,
    /// either by the manager's serialization or by Reset.
    /// </summary>
    private IEnumerator WaitAndDie()
    {
        if (m_DontDestroy)
        {
            yield break;
        }

        while (Flags.Count != 0)
        {
            yield return null;
        }

        Destroy(gameObject);
    }

    /// <summary>
    /// Unregisters through RemoveRigidbody, which updates the manager's regular list and map.
    /// </summary>
    public void OnDestroy()
    {
        if (NetworkRigidbodyManager.Instance != null)
        {
            NetworkRigidbodyManager.Instance.RemoveRigidbody(this);
        }
    }

    /// <summary>
    /// Drops buffered states and unsent flags. The manager calls this on each regular body when it
    /// resets roles.
    /// </summary>
    public void Reset()
    {
        m_StateQueue.Clear();
        Flags.Clear();
    }

    /// <summary>
    /// Flags are kept only on the sender, or on playfield bodies on any client; everywhere else
    /// they are discarded.
    /// </summary>
    public void AddFlag(string flag)
    {
        if (NetworkRigidbodyManager.Instance != null &&
            (NetworkRigidbodyManager.Instance.Sender || PlayfieldType))
        {
            Flags.Add(flag);
        }
    }

    public void ClearFlags()
    {
        Flags.Clear();
    }

    /// <summary>
    /// The manager calls this for each body entry in an incoming sync. The position is always set,
    /// so every replayed state moves the body.
    /// </summary>
    public void SetRigidbody(Vector3 position, string[] flags)
    {
        State state = new State();
        state.position = position;
        state.flags = flags;

        m_StateQueue.Enqueue(state);
    }

    public void DestroyWhenEmpty()
    {
        m_DestroyWhenEmpty = true;
    }

    /// <summary>
    /// Applies a state at once, the same way as one replay step but without flags or the shooter's
    /// FakeVelocity.
    /// </summary>
    private void SetState(State state)
    {
        if (state.position.HasValue)
        {
            Vector3 pos = state.position.Value;
            pos.y = _transform.position.y;
            
            _transform.position = pos;
        }

        Rigidbody rb = _gameobject.GetComponent<Rigidbody>();

        rb.velocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
    }

    /// <summary>
    /// Tokens are read left to right, and each keyword consumes its own arguments through the
    /// TryRead helpers, which advance i. For ["collisionSFX","2","1.1","scored","4"], this plays
    /// sound 2 at pitch 1.1 and then scores with baton 4. If arguments are missing or unparsable, a
    /// warning is logged and the rest of the array is dropped. An unknown keyword is logged, and
    /// the next token is read as a keyword.
    /// </summary>
    private void ProcessFlags(string[] flags)
    {
        if (flags == null || flags.Length == 0) return;

        int i = 0;
        while (i < flags.Length)
        {
            string flag = flags[i++];

            switch (flag)
            {
                case "special":
                    // Every Special component on the object is triggered, with false passed
                    // through.
                    Special[] specials = GetComponents<Special>();
                    foreach (Special special in specials)
                    {
                        special.Trigger(false);
                    }
                    break;

                case "special_use":
                    Special[] specials2 = GetComponents<Special>();
                    foreach (Special special in specials2)
                    {
                        special.QueueUse();
                    }
                    break;

                case "special_ready":
                    _gameobject.GetComponent<Player>().RemoteSpecialReady = true;
                    break;

                case "superdarble_grow":
                    _gameobject.GetComponent<SuperDarble>().Grow();
                    break;

                case "darble_twinkle":
                    _gameobject.GetComponent<Darble>().Twinkle();
                    break;

                case "damage":
                    int damageID;
                    if (!TryReadInt(flags, ref i, out damageID))
                    {
                        LogMalformedFlag(flag);
                        return;
                    }
                    // The damage source is found by ID among all NetworkRigidbody objects in the
                    // scene. Nothing happens if the ID is absent or this object has no
                    // LoseDarbles.
                    NetworkRigidbody[] nrbs = GameObject.FindObjectsOfType<NetworkRigidbody>();
                    for (int j = 0; j < nrbs.Length; j++)
                    {
                        if (nrbs[j].ID == damageID)
                        {
                            LoseDarbles ld = _gameobject.GetComponent<LoseDarbles>();
                            if (ld != null)
                            {
                                ld.Lose(nrbs[j].gameObject);
                            }
                            break;
                        }
                    }
                    break;

                case "knockout":
                    int comboBaton;
                    uint banks;
                    // The arguments are the combo baton (int) and then the stored banks (uint);
                    // both are set before KnockOut runs.
                    if (!TryReadInt(flags, ref i, out comboBaton) || !TryReadUInt(flags, ref i, out banks))
                    {
                        LogMalformedFlag(flag);
                        return;
                    }

                    _gameobject.GetComponent<Player>().ComboBaton = comboBaton;
                    _gameobject.GetComponent<Player>().StoredBanks = banks;
                    _gameobject.GetComponent<Player>().KnockOut();
                    break;

                case "launch":
                    ShooterInputNetwork sin = _gameobject.GetComponent<ShooterInputNetwork>();
                    if (sin != null)
                    {
                        float x, z;
                        if (!TryReadFloat(flags, ref i, out x) || !TryReadFloat(flags, ref i, out z))
                        {
                            LogMalformedFlag(flag);
                            return;
                        }

                        // The launch vector is flat, with y fixed at 0.
                        sin.Fire(new Vector3(x, 0, z));
                    }
                    break;

                case "collisionSFX":
                    CollisionSound cs = _gameobject.GetComponent<CollisionSound>();
                    if (cs != null)
                    {
                        int impact;
                        float pitch;
                        if (!TryReadInt(flags, ref i, out impact) || !TryReadFloat(flags, ref i, out pitch))
                        {
                            LogMalformedFlag(flag);
                            return;
                        }

                        // The integer argument is cast straight to the CollisionSound.Sound enum.
                        cs.PlaySFX((CollisionSound.Sound)impact, pitch);
                    }
                    break;

                case "collisionVFX":
                    CollisionVFX cvfx = _gameobject.GetComponent<CollisionVFX>();
                    if (cvfx != null)
                    {
                        int col;
                        float rot, collisionX, collisionZ;
                        if (!TryReadInt(flags, ref i, out col) ||
                            !TryReadFloat(flags, ref i, out rot) ||
                            !TryReadFloat(flags, ref i, out collisionX) ||
                            !TryReadFloat(flags, ref i, out collisionZ))
                        {
                            LogMalformedFlag(flag);
                            return;
                        }
                        // Effects are placed at height 0.5, whatever position was sent.
                        Vector3 collisionPoint = new Vector3(collisionX, 0.5f, collisionZ);

                        cvfx.ShowEffect((CollisionVFX.CollisionObject)col, rot, collisionPoint);
                    }
                    break;

                case "katamariAbsorb":
                    int absorbID;
                    float posX, posZ;
                    if (!TryReadInt(flags, ref i, out absorbID) ||
                        !TryReadFloat(flags, ref i, out posX) ||
                        !TryReadFloat(flags, ref i, out posZ))
                    {
                        LogMalformedFlag(flag);
                        return;
                    }

                    Vector3 absorbPosition = new Vector3(posX, 0, posZ);

                    NetworkRigidbody[] nrbs2 = GameObject.FindObjectsOfType<NetworkRigidbody>();
                    for (int j = 0; j < nrbs2.Length; j++)
                    {
                        if (nrbs2[j].ID == absorbID)
                        {
                            // Marking the absorbed body stops its WaitAndDie from destroying the
                            // object that Absorb now uses.
                            nrbs2[j].m_DontDestroy = true;
                            _gameobject.GetComponent<KatamariDarble>().Absorb(nrbs2[j].gameObject, absorbPosition);
                            break;
                        }
                    }
                    break;

                case "partyDamage":
                    float damageX, damageZ;
                    if (!TryReadFloat(flags, ref i, out damageX) || !TryReadFloat(flags, ref i, out damageZ))
                    {
                        LogMalformedFlag(flag);
                        return;
                    }

                    Vector3 damageDirection = new Vector3(damageX, 0, damageZ);

                    _gameobject.GetComponent<PartyDarble>().Damage(damageDirection);
                    break;

                case "sparks":
                    if (i >= flags.Length)
                    {
                        LogMalformedFlag(flag);
                        return;
                    }
                    // The first argument is "t" for true and anything else for false. Then come x,
                    // z and lifetime, with lifetime carried in the y of the scale vector.
                    bool sendOnTrigger = flags[i++] == "t";
                    float sparkX, sparkZ, lifetime;
                    if (!TryReadFloat(flags, ref i, out sparkX) ||
                        !TryReadFloat(flags, ref i, out sparkZ) ||
                        !TryReadFloat(flags, ref i, out lifetime))
                    {
                        LogMalformedFlag(flag);
                        return;
                    }

                    Vector3 sparkPosition = new Vector3(sparkX, 0.5f, sparkZ);
                    Vector3 circleScale = new Vector3(0, lifetime, 0);

                    PlayfieldBoundsAlt.ForceSparks(sendOnTrigger, sparkPosition, circleScale);
                    break;

                case "scored":
                    int scoredBaton;
                    if (!TryReadInt(flags, ref i, out scoredBaton))
                    {
                        LogMalformedFlag(flag);
                        return;
                    }

                    Darble scoredDarble = _gameobject.GetComponent<Darble>();

                    // The baton is set before Scored() so scoring sees the sent value.
                    scoredDarble.ComboBaton = scoredBaton;
                    scoredDarble.Scored();
                    break;

                default:
                    Debug.LogWarning("ProcessFlags -> Unknown flag \"" + flag + "\"");
                    break;
            }
        }
    }

    /// <summary>
    /// Each of these readers reads the token at i and advances i only when a token exists; value is
    /// 0 whenever false is returned.
    /// </summary>
    private static bool TryReadInt(string[] flags, ref int i, out int value)
    {
        value = 0;
        return i < flags.Length && int.TryParse(flags[i++], out value);
    }

    private static bool TryReadUInt(string[] flags, ref int i, out uint value)
    {
        value = 0;
        return i < flags.Length && uint.TryParse(flags[i++], out value);
    }

    private static bool TryReadFloat(string[] flags, ref int i, out float value)
    {
        value = 0f;
        return i < flags.Length && float.TryParse(flags[i++], out value);
    }

    private static void LogMalformedFlag(string flag)
    {
        Debug.LogWarning("ProcessFlags -> Malformed arguments for flag \"" + flag + "\"");
    }
}
