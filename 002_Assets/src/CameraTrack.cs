/*
 * Runs a one-time camera intro. Once Play has set the run flag and the fade flag is set, the first
 * LateUpdate that finds the local player's model does all the setup: it picks a look point, starts
 * every player's landing animation, places the camera, and places the cityscape and skybox behind
 * that point. After that, each LateUpdate turns the camera toward the look point until the local
 * player lands. Landing leads to a transform animation, and for the local player a half-second
 * wait, before InPlaceEvent fires. In a one-player game, a tap that hits a collider skips ahead.
 * The Orthify notification hands control back to the fly camera and destroys this object and its
 * background objects.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;


/// <summary>
/// Static camera track script for the camera flyover.   Lerps the camera to a
/// set position when the animation is over.
/// </summary>
public class CameraTrack : CBaseComponent {

	/// <summary>
	/// Point the camera aims at. While it is null, setup has not yet run, and LateUpdate retries
	/// setup every frame.
	/// </summary>
	private Transform m_AimPointTran;
	private Transform m_ModelTran;
	/// <summary>
	/// Added to the look point's height when the camera tracks the model.
	/// </summary>
	private float m_LookOffset;
	private bool m_FadeDone;
	private bool m_Run;
	/// <summary>
	/// Set by the first skip tap, so Update stops testing input after that.
	/// </summary>
	private bool m_Tapped;
	/// <summary>
	/// Passed to PlayTransform only for players other than the local one.
	/// </summary>
	private bool m_OpponentImmediate;
	/// <summary>
	/// Set once the local player's landing callback fires, and from then on LateUpdate stops
	/// turning the camera.
	/// </summary>
	private bool m_Landed;

	public GameObject Skybox;
	private GameObject m_CityScapeObject;

	private static Callback sm_PendingCallBack;


	/// <summary>
	/// Callback fired when the camera is done tracking to its final position.
	/// </summary>
	public delegate void InPlace();
	public static event InPlace InPlaceEvent = null;


	/// <summary>
	/// Awake this instance.
	/// </summary>


	void Awake () {

		// OnDestroy removes this handler again, so a destroyed instance is not called.
		Orthify.OnOrthify += HandleOnOrthify;

		// Called straight away, so the fade flag is true from Awake on and taps and LateUpdate are
		// not held back.
		FadeDone();

	}




	void OnDestroy () {

		Orthify.OnOrthify -= HandleOnOrthify;

		LevelTransitionManager.OnFadeEnd -= FadeDone;

	}



	/// <summary>
	/// Fade done.
	/// </summary>

	void FadeDone () {

		// Removing itself from OnFadeEnd means that, if this method was subscribed, it runs at
		// most once.
		m_FadeDone = true;

		LevelTransitionManager.OnFadeEnd -= FadeDone;

	}




	void Update()
	{

		// Touch and mouse are both tested, and a tap only counts when its ray from this camera
		// hits some collider.
		if (!m_Tapped && m_FadeDone)
		{
			if (Input.touchCount > 0)
			{
				if (Input.GetTouch(0).phase == TouchPhase.Began)
				{
					Ray ray = GetCachedComponent<Camera>().ScreenPointToRay(Input.GetTouch(0).position);
					RaycastHit hit;
					if (Physics.Raycast(ray, out hit))
						Tapped();
				}
			}

			if (Input.GetMouseButtonDown(0))
			{
				RaycastHit hit;
				if (Physics.Raycast(GetCachedComponent<Camera>().ScreenPointToRay(Input.mousePosition), out hit))
					Tapped();
			}
		}

	}



	/// <summary>
	/// Track equasion for the world.
	/// </summary>

	void LateUpdate () {

		// wait for level transition to complete.

		if ( ! m_FadeDone || ! m_Run )
			return;


		// Setup runs once. Each early return below leaves the aim point null, so the next frame
		// tries again.
		if ( m_AimPointTran == null ) {


			// find look point on active shooter

			if ( GameManager.Instance == null ||
				GameManager.Instance.Players == null )
				return;

			int localPlayer = GameManager.Instance.LocalPlayer;

			if ( localPlayer < 0 ||
				localPlayer >= GameManager.Instance.Players.Length )
				return;

            OpenShooterController model = GameManager.Instance.Players[localPlayer].GetModel();

            if ((model == null))
				return;

			List<Transform> tranList = model.gameObject.GetTaggedInChildren<Transform>("AnimLookPoint");
			m_ModelTran = model.transform;
			// Falls back to the model's own transform when no child is tagged; the warning below
			// detects that fallback by comparing the two transforms.
			m_AimPointTran = tranList.Count == 0 ? m_ModelTran : tranList[0];
            m_LookOffset = model.GetCachedComponent<ShooterStagingInfo>().LookOffset;

			// didn't find a tag

			if ( m_ModelTran == m_AimPointTran )
				Debug.LogWarning("No AnimLookPoint was found on player model \"" + model.name + "\".  FIX THIS.");

			// The landing animations start in the same frame the camera is first placed.
			StartFallingAnimations();

			// calculate the look right off the bat

			Vector3 offset;

			SetupCamera(out offset);

			SetupBackground(offset);

		}
		else if (!m_Landed){

			// track the look point of the

			Vector3 lookPoint = new Vector3 ( m_ModelTran.position.x, m_AimPointTran.position.y + m_LookOffset, m_ModelTran.position.z );

			// Aims at the model's x and z, at the aim point's height plus the offset. The lerp
			// factor is deltaTime times 50: about 0.83 at 60 fps, and at 50 fps or slower it
			// reaches 1, so the rotation snaps to the look point.
			transform.rotation = Quaternion.Lerp ( transform.rotation, Quaternion.LookRotation ( lookPoint - transform.position ), Time.deltaTime * 50.0f );

		}



	}


	/// <summary>
	/// Must be called before LateUpdate does anything, because it sets the run flag and switches
	/// from the fly camera to this camera.
	/// </summary>
	public void Play(bool opponentImmediate = false) {

		CPlayField.Instance.FlyCamera.enabled = false;

		GetCachedComponent<Camera>().enabled = true;
		m_Run = true;
		m_OpponentImmediate = opponentImmediate;

	}


	/// <summary>
	/// Setups the camera.
	/// </summary>
	/// <param name="offset">Offset.</param>

	void SetupCamera(out Vector3 offset) {
		// Reference point the camera is placed away from. It is the opponent's spawn in a
		// two-player game and the origin in solo play.
		Vector3 spawnOpponent;

		if(GameManager.Instance.IsSolo()) {
			spawnOpponent = Vector3.zero;
		} else {
			spawnOpponent = GameManager.Instance.LocalPlayer == 0 ? GameManager.Instance.PFData.SpawnPoint2 : GameManager.Instance.PFData.SpawnPoint1;
		}

		// Pushes the reference point 2 units further out along the aim-to-reference direction
		// until it is at least 1 unit away. For example, a distance of 0.5 becomes 2.5 after one
		// pass.
		while( Vector3.Distance ( m_AimPointTran.transform.position, spawnOpponent ) < 1.0f ) {
			Vector3 delta = (spawnOpponent - m_AimPointTran.transform.position).normalized;
			
			spawnOpponent += (delta * 2);
		}

		// Unit direction from the reference toward the aim point, scaled to 4. With the aim at the
		// origin and the opponent at z = 10, the offset is (0, y, -4).
		offset = (m_AimPointTran.transform.position - spawnOpponent).normalized * 4.0f;

		// The camera sits 4 units beyond the aim point on the side away from the opponent, at
		// height 0.5. The example above puts it at (0, 0.5, -4).
		transform.position = new Vector3 ( m_AimPointTran.transform.position.x + offset.x, 0.5f, m_AimPointTran.transform.position.z + offset.z );

		// Looks toward a point 30 units up above the model, so the camera starts out looking
		// upward.
		transform.LookAt ( new Vector3 ( m_ModelTran.position.x, 30.0f, m_ModelTran.position.z ) );

	}



	/// <summary>
	/// Setups the background.
	/// </summary>
	/// <param name="offset">Offset.</param>

	void SetupBackground(Vector3 offset) {

		// Play-test mode gets no cityscape and no skybox.
		if (GameManager.Instance.PlayTestMode) {
			return;
		}
		
		TierData tierData = TierData.GetLevelFromID(DataStore.Get<string>("tier"));
		// Uses the tier's cityscape when the tier ID in DataStore resolves; otherwise it builds a
		// name from a random number.
		string stringID = tierData != null ? tierData.CityScape : "CityScape" + CRandomizer.nRandomInRange (1, 3);
		string resourcePath = string.Format ("Prefabs/Playfield/CityScape/{0}", stringID);
		
		GameObject cityScape = Resources.Load<GameObject> (resourcePath);
		if (cityScape != null) {
			m_CityScapeObject = Instantiate (cityScape) as GameObject;
			// Placed 5 offsets past the aim point on the far side from the camera. With an offset
			// of (0, y, -4), it lands at z = +20, height -1.
			m_CityScapeObject.transform.position = new Vector3 ( m_AimPointTran.transform.position.x - (offset.x * 5.0f), -1.0f, m_AimPointTran.transform.position.z - (offset.z * 5.0f));
			m_CityScapeObject.transform.rotation = Quaternion.LookRotation ( m_AimPointTran.transform.position - ( m_CityScapeObject.transform.position + Vector3.up ), Vector3.up );
		}

		if (Skybox != null) {
			// The skybox uses the same direction at 20 offsets, which puts it at z = +80 in the
			// same example, at height 4.
			Skybox.transform.position = new Vector3 ( m_AimPointTran.transform.position.x - (offset.x * 20.0f), 4.0f, m_AimPointTran.transform.position.z - (offset.z * 20.0f));
			Skybox.transform.rotation = Quaternion.LookRotation ( m_AimPointTran.transform.position - ( Skybox.transform.position + Vector3.up ), Vector3.up );

		}
	}


	/// <summary>
	/// Starts the falling animations.
	/// </summary>

	void StartFallingAnimations () {



		// both players falling animations.

		SoundManager.PlaySound ( SoundManager.Sound.Falling );

		for ( int i = 0; i < GameManager.Instance.Players.Length; i++ )
		{
			// Copies the loop counter so each lambda keeps its own player index instead of sharing
			// the loop variable.
			int index = i;

			Player player = GameManager.Instance.Players[index];

			if ( player != null )
			{
                OpenShooterController modelcontroller = player.GetModel() as OpenShooterController;

				if ( modelcontroller != null )
				{

					modelcontroller.PlayLanding(() => {
						
						if (!m_Landed){
							// Only the local player's landing sets the flag, and the guard keeps
							// it set once it is true.
							m_Landed = index == GameManager.Instance.LocalPlayer;
						}
						
					}, () => {
						// After landing, the transform plays. Only the local player's transform
						// starts the delayed InPlaceEvent.
						modelcontroller.PlayTransform(() => {
							
							if (index == GameManager.Instance.LocalPlayer) {
								StartCoroutine (WaitAndTransition ());
							}
							
						}, player != GameManager.Instance.GetLocalPlayer() && m_OpponentImmediate);
						
					});
				}

			}
		}
	}



	/// <summary>
	/// Waits the and transition.
	/// </summary>
	/// <returns>Coroutine.</returns>

	IEnumerator WaitAndTransition () {

		// Half-second pause between the local transform finishing and InPlaceEvent firing.
		yield return new WaitForSeconds(.5f);

		if ( InPlaceEvent != null )
			InPlaceEvent();


	}


	/// <summary>
	/// Tapped this instance.
	/// </summary>

	void Tapped () {

		// if we are in the one player level, then allow tapping
		// of the screen to skip the transition

		if ( GameManager.Instance.Players.Length == 1 ) {

			// Set before playing, so further taps are ignored while the transform runs.
			m_Tapped = true;

			OpenShooterController opoenShooterController = GameManager.Instance.Players[GameManager.Instance.LocalPlayer].GetModel() as OpenShooterController;

            opoenShooterController.ClearCallbacks();

			// The second argument is true here. On completion this fires InPlaceEvent directly,
			// without the half-second wait.
			opoenShooterController.PlayTransform ( () => {

				if ( InPlaceEvent != null )
					InPlaceEvent();

			}, true );

		}
	}


	private void HandleOnOrthify() {

		// Gives control back to the fly camera before this object and its background objects are
		// destroyed.
		CPlayField.Instance.FlyCamera.enabled = true;
		if (m_CityScapeObject != null){
			Destroy(m_CityScapeObject);
		}
		if (Skybox != null) {
			Destroy(Skybox);
		}
		Destroy(gameObject);

	}
}
