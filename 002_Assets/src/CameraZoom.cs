using UnityEngine;


/// <summary>
/// Camera zoom.
/// </summary>

[RequireComponent (typeof(Camera))]

public class CameraZoom : CBaseComponent {

	public float ZoomSpeed = 1.25f;
	public float MinSize = 5.0f;
	public float MaxSize = 8.25f;

	private bool m_ZoomOut;
	private Vector3 m_LastTouchPosition;

	/// <summary>
	/// Gets or sets a value indicating whether this is zooming.
	/// </summary>

	public static bool Zooming { get; private set; }

	/// <summary>
	/// Awake this instance.
	/// </summary>
	private void Awake()
	{
		// Zooming is static and outlives scenes, so it is reset whenever a new instance wakes.
		Zooming = false;
	}

	/// <summary>
	/// Start this instance.
	/// </summary>

	void Start () {

		// when the player first touches the shooter

		ShooterInputLocal.InputStartedEvent += HandleInputStarted;

		// when the player launches

		ShooterInput.ShooterLaunchedEvent +=HandleShooterLaunched;

		// when the input is canceled for some reson

		ShooterInputLocal.InputCanceledEvent += HandleInputCanceled;

	}



	/// <summary>
	/// Raises the destroy event.
	/// </summary>

	void OnDestroy () {

		// when the player first touches the shooter

		ShooterInputLocal.InputStartedEvent -= HandleInputStarted;

		// when the player launches

		ShooterInput.ShooterLaunchedEvent -= HandleShooterLaunched;

		// when the input is canceled for some reson

		ShooterInputLocal.InputCanceledEvent -= HandleInputCanceled;
	}



	/// <summary>
	/// Late the update.
	/// </summary>

	void LateUpdate() {

		// Zooms out only while input is held and the touch area spills off screen. Otherwise it
		// eases back to MinSize.
		if ( m_ZoomOut ) {

			// only zoom out if we are close to the edge of the table.

			if ( ShouldZoom ( m_LastTouchPosition ) && GetCachedComponent<Camera>().orthographicSize < MaxSize ) {

				// At 1.25 units per second, going from 5 to 8.25 takes about 2.6 seconds. The
				// result is clamped so it never overshoots MaxSize.
				GetCachedComponent<Camera>().orthographicSize += ZoomSpeed * Time.smoothDeltaTime;

				if ( GetCachedComponent<Camera>().orthographicSize > MaxSize )
					GetCachedComponent<Camera>().orthographicSize = MaxSize;

				Zooming = true;
				
			}else{

				// not zooming

				Zooming = false;
						
			}


		}
		else if (GetCachedComponent<Camera>().orthographicSize > MinSize) {

			GetCachedComponent<Camera>().orthographicSize -= ZoomSpeed * Time.smoothDeltaTime;

			if ( GetCachedComponent<Camera>().orthographicSize < MinSize )
				GetCachedComponent<Camera>().orthographicSize = MinSize;


			Zooming = true;
			
		}else{

			Zooming = false;

		}

	}


	/// <summary>
	/// Should the zoom.
	/// </summary>
	/// <returns>Whether or not we should zoom.</returns>
	/// <param name="touchPosition">Touch position.</param>

	bool ShouldZoom(Vector3 touchPosition) {

		// Probes 2.1 units along each horizontal axis around the touch. Zoom is wanted if any
		// probe falls outside Camera.main's viewport.
		Vector3 [] testPoints = new Vector3[] {
			
			touchPosition + new Vector3(0.0f, 0.0f, 2.1f),
			touchPosition + new Vector3(0.0f, 0.0f,-2.1f),
			touchPosition + new Vector3(2.1f, 0.0f, 0.0f),
			touchPosition + new Vector3(-2.1f, 0.0f, 0.0f)};
		
		foreach ( Vector3 target in testPoints ) {
			
			Vector3 screenPoint = Camera.main.WorldToViewportPoint(target);
			
			if (screenPoint.x < 0 || screenPoint.x > 1 || screenPoint.y < 0 || screenPoint.y > 1) {
				return true;
			}
		}
		
		return false;

	}


	/// <summary>
	/// Handles the input started.
	/// </summary>
	/// <param name="touchPosition">Touch position.</param>

	void HandleInputStarted (Vector3 touchPosition ) {

		// for faster capture, read touch position directly

		m_ZoomOut = ShouldZoom( touchPosition  );
		// Stored and re-tested every frame, so zooming stops once the camera is wide enough for
		// all probes to fit.
		m_LastTouchPosition = touchPosition;

	}

	void HandleShooterLaunched(ShooterInput sender, Vector3 launchVector)
	{
		m_ZoomOut = false;
		// Launch or cancel ends the zoom-out, and LateUpdate then shrinks the view back to
		// MinSize.
		m_LastTouchPosition = Vector3.zero;
	}

	void HandleInputCanceled()
	{
		m_ZoomOut = false;
		m_LastTouchPosition = Vector3.zero;
	}

}
