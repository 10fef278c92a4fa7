/*
 * Replays a remote player's aim on this shooter. Aims are queued until a sync message sets
 * m_ReadyOpenSync. Update ticks at 30 Hz, buffering until enough aims and rigidbody states are
 * queued or a timeout passes. It then plays each aim with midpoint frames toward the next one.
 * Draining the queue after that sync releases SyncLock, and turn start or end resets everything
 * once the rigidbody queue is empty.
 */
using UnityEngine;
using System.Collections.Generic;

public class ShooterInputNetwork : ShooterInput
{
	private struct AimInfo
	{
		public float angle;
		public float percent;
	}
	
	private readonly Queue<AimInfo> m_AimQueue = new Queue<AimInfo>();
	private float m_ElapsedTime = 0.0f;
	/// <summary>
	/// True while queued aims play back; false while buffering.
	/// </summary>
	private bool m_EmptyingBuffer = false;
	/// <summary>
	/// Seconds SyncLock has been held, compared with TWEEN_FRAMES as a timeout.
	/// </summary>
	private float m_BufferTimeout = 0;
	private bool m_ReadyOpenSync = false;
	private bool m_ResetReady = false;
	private const int TWEEN_FRAMES = 3;
	private int m_Tween;
	
	private AimInfo m_LastInfo;

	public void Fire( Vector3 force )
	{
		m_forceVector = force;
		Launch( false );
	}

	void Awake()
	{
		Player.MotionStoppedEvent += HandleMotionStoppedEvent;
		SocketManager.AimResponseEvent += HandleReceivedAim;
		SocketManager.SyncResponseEvent += HandleSyncResponse;
		SocketManager.DarturnTurnStartResponseEvent += HandleDarturnTurnStartResponse;
		SocketManager.DarturnTurnEndResponseEvent += HandleDarturnTurnEndResponse;
	}
	void HandleSyncResponse(string gameID, JSONObject state )
	{
		if ( gameID != GameManager.Instance.GameID )
		{
			Debug.LogError( "darturn.sync ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
			return;
		}

		// ready is true when the "t" value is "f"; m_ReadyOpenSync is set on the first message
		// where it is not, and only the reset in Update clears it.
		bool ready = state.Get("t", "s") == "f";

		if ( !m_ReadyOpenSync && !ready )
		{
			m_ReadyOpenSync = true;
		}
	}

	protected override void Start()
	{
		base.Start();
		// Rigidbody sync starts locked until buffered aims are played out.
		NetworkRigidbodyManager.Instance.SyncLock = true;
	}

	void Update()
	{
		if ( !InputActive )
		{
			m_Reticle.gameObject.SetActive(false);
		}

		m_ElapsedTime += Time.smoothDeltaTime;
		// Fixed 30 Hz tick; subtracting the step keeps leftover time.
		if (m_ElapsedTime > 1.0f / 30.0f)
		{
			m_ElapsedTime -= 1.0f / 30.0f;
			
			if ( m_EmptyingBuffer )
			{
				if ( m_AimQueue.Count == 0 )
				{
					//	Ready to drop the hammer
					if ( m_ReadyOpenSync )
					{
						NetworkRigidbodyManager.Instance.SyncLock = false;
						m_BufferTimeout = 0.0f;
						m_EmptyingBuffer = false;
					}
				}
				else
				{
					if ( m_Tween <= 0 )
					{
						AimInfo info = m_AimQueue.Dequeue();
						ProcessAim( info.percent, info.angle );
						// The next TWEEN_FRAMES ticks show midpoints toward the following aim, so
						// each aim spans four ticks.
						m_Tween = TWEEN_FRAMES;
						m_LastInfo = info;
					}
					else
					{
						// Peek leaves the next aim queued for its own dequeue.
						AimInfo info = m_AimQueue.Peek();
						float percent = (info.percent + m_LastInfo.percent)/2;
						float angle = (info.angle + m_LastInfo.angle)/2;

						ProcessAim( percent, angle );
						m_Tween --;
					}
				}
			}
			else
			{
				// Playback starts when queued aims plus the rigidbody queue reach BufferMin, or on
				// timeout.
				if ( m_AimQueue.Count + (int)NetworkRigidbodyManager.Instance.QueueLength >= NetworkRigidbodyManager.Instance.BufferMin
				    || m_BufferTimeout >= TWEEN_FRAMES )
				{
					m_EmptyingBuffer = true;
				}
			}
		}

		if ( NetworkRigidbodyManager.Instance.SyncLock )
		{
			m_BufferTimeout += Time.smoothDeltaTime;
		}
		else
		{
			m_BufferTimeout = 0.0f;
		}
		// Turn resets wait until the rigidbody queue is empty.
		if ( m_ResetReady && NetworkRigidbodyManager.Instance.QueueEmpty )
		{
			m_AimQueue.Clear();
			// Above TWEEN_FRAMES, so the next tick starts playback at once.
			m_BufferTimeout = TWEEN_FRAMES + 1;
			m_ReadyOpenSync = false;
			m_ResetReady = false;
			
			NetworkRigidbodyManager.Instance.SyncLock = true;
			m_Reticle.Reset();
			m_Reticle.gameObject.SetActive(false);
			GetComponent<LineRenderer>().enabled = false;
		}
	}

	void OnDestroy()
	{
		Player.MotionStoppedEvent -= HandleMotionStoppedEvent;
		SocketManager.AimResponseEvent -= HandleReceivedAim;
		SocketManager.SyncResponseEvent -= HandleSyncResponse;
		SocketManager.DarturnTurnStartResponseEvent -= HandleDarturnTurnStartResponse;
		SocketManager.DarturnTurnEndResponseEvent -= HandleDarturnTurnEndResponse;
	}
	
//	Events

	void HandleMotionStoppedEvent(Player sender)
	{
	}

	void HandleReceivedAim(string gameID, float percent, float angle)
	{
		if ( gameID != GameManager.Instance.GameID )
		{
			Debug.LogError( "darturn.aim ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
			return;
		}

		// Aims arriving after m_ReadyOpenSync is set are dropped.
		if ( !m_ReadyOpenSync )
		{
			AimInfo info = new AimInfo();
			info.percent = percent;
			info.angle = angle;
			m_AimQueue.Enqueue( info );
		}
	}
	void ProcessAim(float percent, float angle)
	{
		//	We recieved an aim event, let the parent class know
		Vector3 dir = Quaternion.Euler( 0, angle, 0 ) * Vector3.forward;
		Aimed( dir );

		m_Reticle.UpdatePosition( transform.position );
		m_Reticle.UpdateReticle( percent );
		m_Reticle.UpdateRotation( angle );
		m_Reticle._gameobject.SetActive(true);

		DrawLine( angle );
	}

	void HandleDarturnTurnStartResponse( string gameID, JSONObject state )
	{
		if ( gameID != GameManager.Instance.GameID )
		{
			Debug.LogError( "darturn.turnStart ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
			return;
		}

		m_ResetReady = true;
		// Only turn start also resets m_PreviousAngle.
		m_PreviousAngle = float.MaxValue;
	}
	
	void HandleDarturnTurnEndResponse( string gameID, JSONObject state )
	{
		if ( gameID != GameManager.Instance.GameID )
		{
			Debug.LogError( "darturn.turnEnd ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
			return;
		}

		m_ResetReady = true;
	}
}
