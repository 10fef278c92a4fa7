/*
 * Turns a local player's touch drag into a shot. Down projects the touch onto a horizontal plane
 * through the world origin. Drag measures from that start point to set strength, direction and
 * reticle angle, and Up fires opposite to the drag if it is long enough or cancels otherwise. In
 * multiplayer, Update sends the aim while dragging, and Shot tags the network rigidbody with the
 * force. After a shot, one tap can call the player's TapUse while SuperEnabled holds.
 */
using UnityEngine;

public class ShooterInputLocal : ShooterInput
{
	public delegate void InputStarted(Vector3 viewPosition);
	public delegate void InputCanceled();
	public static event InputStarted InputStartedEvent;
	public static event InputCanceled InputCanceledEvent;

	/// <summary>
	/// Drag length is capped at this many world units.
	/// </summary>
	private readonly float m_magBase = 100.0f;
	
	/// <summary>
	/// Minimum m_Percent for release to fire; with full strength at 2 units, a drag must be at
	/// least 0.3 units.
	/// </summary>
	public const float CUTOFF = 0.15f;

	public bool SuperEnabled;

	private Vector3 m_mousePos3D;
	private float m_dragDistance;
	private Vector3 m_dragPlaneNormal = Vector3.up;
	private Ray m_mouseRay;

	private float m_magPercent;
	private Plane m_dragPlane;
	
	private Camera m_ActiveCamera;
	
	private bool m_TouchStarted = false;
	private Vector3 m_StartTouch;
	/// <summary>
	/// -1 means no aim yet, so network sync sends nothing.
	/// </summary>
	private float m_Percent = -1;
	private float m_Angle = -1;

	//	Syncing
	private float m_ElapsedTime = 0.0f;

	private Quaternion m_StartRot = Quaternion.identity;
	private bool m_ShotFired = false;
//
//	Unity
//

	protected override void Start()
	{
		base.Start();
		m_dragPlane = new Plane(m_dragPlaneNormal, transform.position);
		Player.KnockedOutEvent += HandleKnockedOutEvent;
		Player.MotionStoppedEvent += Player_MotionStoppedEvent;

		m_ActiveCamera = CPlayField.Instance.FlyCamera;
	}

	void Update()
	{
		// Input is ignored while paused.
		if ( Mathf.Approximately( Time.timeScale, 0 ) )
			return;

		if ( SuperMeterManager.ButtonTouched )
			return;

		if (InputActive && GameManager.Instance.IsActivePlayer())
		{
			HandleTouches();
			HandleMouse();
		}
		else
		{
			m_Reticle.gameObject.SetActive(false);
			GetComponent<LineRenderer>().enabled = false;
			CPlayField.Instance.OriginTapPoint.gameObject.SetActive(false);
			m_TouchStarted = false;
		}

		// m_ShotFired is set in Shot and cleared when any player stops, so the tap works only
		// between launch and stop; clearing SuperEnabled limits it to one use.
		if ( SuperEnabled && m_ShotFired && GameManager.Instance.GetActivePlayer() == GetComponent<Player>() )
		{
			if (Input.touchCount == 1)
			{
				if ( Input.GetTouch( 0 ).phase == TouchPhase.Began && !UICamera.isOverUI )
				{
					GetComponent<Player>().TapUse();
					SuperEnabled = false;
				}
			}
			else if ( Input.GetMouseButtonDown( 0 ) && !UICamera.isOverUI )
			{
				GetComponent<Player>().TapUse();
				SuperEnabled = false;
			}
		}

		if ( !GameManager.Instance || !GameManager.Instance.isMultiplayer() )
			return;
		if ( !GameManager.Instance.IsActivePlayer() )
			return;
		
		if (InputActive && m_TouchStarted)
		{
			// Counts fixedDeltaTime per frame, not the frame's own delta, and keeps the remainder
			// after each send.
			m_ElapsedTime += Time.fixedDeltaTime;
			if (m_ElapsedTime > POLL_FREQUENCY)
			{
				m_ElapsedTime -= POLL_FREQUENCY;
				if ( m_Percent > 0 )
				{
					DarturnNet.Aim(GameManager.Instance.GameID, m_Percent, m_Angle);
				}
			}
		}
		else
		{
			// In this branch input is off or no drag is under way, so Up only resets
			// m_PreviousAngle.
			Up();
		}
	}

	void HandleTouches()
	{
		if (Input.touchCount == 1)
		{
			Touch touch = Input.GetTouch(0);

			Ray ray = m_ActiveCamera.ScreenPointToRay(touch.position);

			if ( touch.phase == TouchPhase.Began )
			{
				RaycastHit hit;
				
				// A touch starts a drag only if it hits some collider and is not over UI.
				if ( Physics.Raycast( ray, out hit ) && !UICamera.isOverUI )
				{
					Down( touch.position );
				}
			}
			else if (touch.phase == TouchPhase.Moved)
			{
				Drag(touch.position);
			}
			else if (touch.phase == TouchPhase.Ended)
			{
				Up();
			}
		}
	}

	void HandleMouse()
	{
	}
	
	void Down( Vector3 posn )
	{
		if (!InputActive || CameraZoom.Zooming) return;

		m_TouchStarted = true;

		float distance = 0f;
		// The plane passes through the world origin; if the ray misses it, m_StartTouch keeps its
		// old value.
		m_dragPlane = new Plane(m_dragPlaneNormal, Vector3.zero);
		m_mouseRay = m_ActiveCamera.ScreenPointToRay( posn );
		if (m_dragPlane.Raycast(m_mouseRay, out distance))
		{
			m_StartTouch = m_ActiveCamera.ScreenPointToRay( posn ).GetPoint(distance);
		}

		CPlayField.Instance.OriginTapPoint.gameObject.SetActive(true);
		CPlayField.Instance.OriginTapPoint.position = m_StartTouch;

		if ( InputStartedEvent != null )
		{
			InputStartedEvent( m_StartTouch );
		}

		m_Reticle.UpdatePosition( transform.position );
		m_Reticle._gameobject.SetActive(true);
		
		SoundManager.PlaySound(SoundManager.Sound.ShotStart, 1);
	}

	void Drag( Vector3 posn )
	{
		if (!InputActive || !m_TouchStarted) return;
		
		if (!Mathf.Approximately( m_dragPlane.GetDistanceToPoint( m_StartTouch ), 0))
		{
			m_dragPlane.SetNormalAndPosition( m_dragPlaneNormal, Vector3.zero );
		}
		
		m_mouseRay = m_ActiveCamera.ScreenPointToRay( posn );

		float distance = 0f;
		if (m_dragPlane.Raycast(m_mouseRay, out distance))
		{
			m_mousePos3D = m_mouseRay.GetPoint(distance);

			m_dragDistance = Mathf.Clamp( (m_mousePos3D - m_StartTouch).magnitude, 0, m_magBase);

			if ( Mathf.Approximately( m_dragDistance, 0 ) ) return;
			m_forceVector = m_mousePos3D - m_StartTouch;
			m_forceVector.Normalize();
			m_magPercent = m_dragDistance / m_magBase;
			// m_Percent reaches 1 at 2 units. Example: a 1-unit drag gives m_magPercent 0.01 and
			// m_Percent 0.5; 2 up to the 100-unit cap gives 1.
			m_Percent = Mathf.Clamp( m_magPercent / 0.02f, 0.0f, 1.0f );
			m_forceVector *= m_Percent * GetComponent<Player>().MaxVelocityMagnitude;
			
			Vector3 v = (m_mousePos3D - m_StartTouch);
			// A drag along +x gives -90.
			m_Angle = ( -Mathf.Atan2( v.z, v.x ) * Mathf.Rad2Deg ) - 90;

			m_Reticle.UpdateReticle( m_Percent );
			m_Reticle.UpdateRotation( m_Angle );
			m_Reticle.UpdatePosition( transform.position );
		}
		
        m_Reticle.gameObject.SetActive(true);

		DrawLine( m_Angle );
	}
	
	void Up()
	{
		m_PreviousAngle = float.MaxValue;
		if (!InputActive || !m_TouchStarted) return;

		if (m_Percent >= CUTOFF)
		{
			// Reversed, so the shot goes opposite to the drag.
			m_forceVector *= -1;
			Shot( m_forceVector );
		}
		else
		{
			CPlayField.Instance.OriginTapPoint.gameObject.SetActive(false);
			GetComponent<LineRenderer>().enabled = false;
			if ( InputCanceledEvent != null )
			{
				InputCanceledEvent();
			}
		}

        m_Reticle.gameObject.SetActive(false);
		m_TouchStarted = false;
		// -1 stops network aim messages until the next drag.
		m_Percent = -1;
		m_dragDistance = 0;
	}

	void OnDestroy()
	{
		Player.KnockedOutEvent -= HandleKnockedOutEvent;
		Player.MotionStoppedEvent -= Player_MotionStoppedEvent;
	}
	public bool Shot( Vector3 input )
	{
		m_PreviousAngle = float.MaxValue;
		if ( InputActive )
		{
			m_Reticle.gameObject.SetActive(false);
			m_forceVector = input;
			
			//	---------------------------------------------
			//	LAUNCH SHOOTER
			//	---------------------------------------------
			Launch( true );
			m_ShotFired = true;
			CPlayField.Instance.OriginTapPoint.gameObject.SetActive(false);

			if ( GameManager.Instance != null 
			    && GameManager.Instance.isMultiplayer() 
			    && GameManager.Instance.IsActivePlayer() ) 
			{
				NetworkRigidbody rigi =  GetComponent<NetworkRigidbody>();
				rigi.AddFlag( "launch" );
				// After the "launch" flag, force x and z are added as strings rounded to 0.001.
				rigi.AddFlag( NumberExtensions.Round( m_forceVector.x, 0.001f ).ToString() );
				rigi.AddFlag( NumberExtensions.Round( m_forceVector.z, 0.001f ).ToString() );
			}
			
			return true;
		}
		return false;
	}

	void HandleKnockedOutEvent( Player sender )
	{
		// Only this player's own knockout clears its aim.
		if ( sender.gameObject == gameObject )
		{
			m_Reticle.gameObject.SetActive(false);
			m_forceVector = Vector3.zero;
		}
	}

	void Player_MotionStoppedEvent (Player sender)
	{
		m_ShotFired = false;
	}
}
