/*
 * Drives one player's shooter ball in a turn-based physics game. Each physics step it rolls the
 * model along its motion, works out when the turn is over and knocks the ball out once it leaves
 * bounds. Collision callbacks reflect bounces, count obstacle banks and pass a combo baton between
 * balls. Initialize must run before TurnStart and TurnEnd, because it adds the NetworkRigidbody,
 * Special, Charge and input components they read. KnockOut calls Exile to freeze the ball at an
 * exile marker, and Respawn later puts it back through timed steps. In multiplayer, only the
 * network sender instance runs the logic that changes physics.
 */
using System.Collections;
using UnityEngine;
using Ionic.Zip;

public class Player : CBaseComponent 
{ 
	public delegate void MotionStopped(Player sender);
	/// <summary>
	/// Static, so one subscriber hears every Player; raised from FixedUpdate at most once between
	/// TurnStart calls, when a launched shooter comes to rest.
	/// </summary>
	public static event MotionStopped MotionStoppedEvent;

	public delegate void KnockedOut(Player sender);
	/// <summary>
	/// Raised by KnockOut unless GameManager.CheckOver reports the game over.
	/// </summary>
	public static event KnockedOut KnockedOutEvent;

	public delegate void Respawned(Player sender);
	/// <summary>
	/// Raised in Respawn after the ball is placed and unfrozen, before the caller's callback.
	/// </summary>
	public static event Respawned RespawnedEvent;
	
	/// <summary>
	/// FixedUpdate only ever sets this true, or holds it false while the Special is still busy;
	/// Initialize and TurnEnd reset it.
	/// </summary>
	public bool DoneTurn; 
	public bool LoseLife; 
	public bool Hidden; 
	public float MaxVelocityMagnitude; 
	public bool RemoteSpecialReady;
	public bool ExtraUsed;
	/// <summary>
	/// Obstacle hits counted while CountingBanks; the first contact with a Shooter or Darble hands
	/// the count to that object's StoredBanks, zeroes it and stops counting.
	/// </summary>
	public uint Banks;
	public bool HadComboBaton;
	/// <summary>
	/// Set to 1 for the active player at TurnStart, handed on as value+1 by BatonPass, and cleared
	/// by an obstacle hit while it is 2 or less.
	/// </summary>
	public int ComboBaton;
	/// <summary>
	/// Written by the ball that struck this one; sent as a network flag on knockout.
	/// </summary>
	public uint StoredBanks;
	
	private ShooterInput m_ShooterInput;
	private bool m_ShooterLaunched;

	private Vector3 m_StartPosition;
	private bool m_FiredMotionStop;
	private bool m_Remote;
	/// <summary>
	/// Keeps KnockOut to one call per out-of-bounds episode until TurnStart clears it.
	/// </summary>
	private bool KnockOutLockOut;

	private Vector3 m_PreviousPosn;
	/// <summary>
	/// One key is used both to add and to remove this component's grant in BoundsCheck, so the two
	/// calls pair up.
	/// </summary>
	private static readonly string INVINCIBILITY_KEY_COLLISON = "collision";
	public string KnockOutTag = "KnockOut";
	
	public float RespawnTime = 1.0f;
	/// <summary>
	/// Filled by the asynchronous load in Initialize, so it stays null until that callback runs.
	/// </summary>
	private OpenShooterController m_ShooterModel;
	/// <summary>
	/// Created on demand by LoadAltModel as a copy of m_ShooterModel with the invisible material.
	/// </summary>
	private GameObject m_InvisibleClone;
	/// <summary>
	/// Velocity from the previous step; collision handling reflects this pre-impact value instead
	/// of the rigidbody's post-contact velocity.
	/// </summary>
	private Vector3 m_OldVelocity;
	/// <summary>
	/// Set by VelocityUpdate and IgnoreCollision so the next FixedUpdate keeps the injected
	/// m_OldVelocity instead of overwriting it.
	/// </summary>
	private bool m_SkipVelocityUpdate;

	/// <summary>
	/// Displacement per physics step, not per second; only used to turn the model.
	/// </summary>
	private Vector3 m_FakeVelocity = Vector3.zero;
	private bool m_SpecialUsed;
	private bool m_KnockedOut;
	private bool m_VelocityDirty;
	
	private GameObject m_Shadow;
	
	public bool CountingBanks = true;
	
	/// <summary>
	/// Playback speed passed to every open and close animation of the model.
	/// </summary>
	private float m_TransformSpeed = 1.5f;
	private bool m_FirstTurn = true;
	/// <summary>
	/// True from TurnStart until this ball touches a Shooter or Darble; a scratched turn never
	/// flags special_ready in TurnEnd.
	/// </summary>
	private bool m_Scratched = true;

	public Vector3 FakeVelocity 
	{
		get
		{
			return m_FakeVelocity;
		}
		set
		{
			// Marking dirty lets FixedUpdate apply the roll once per new value.
			m_FakeVelocity = value;
			m_VelocityDirty = true;
		}
	}

	/// <summary>
	/// Assigned only when Initialize receives non-null data.
	/// </summary>
	public ShooterData m_Shooter { get; private set; }

	private void Awake()
	{
		// Starting in bounds keeps FixedUpdate's knockout test from firing before anything else
		// sets InBounds.
		GetCachedComponent<BoundsCheck>().InBounds = true;
	}

	private void OnDestroy() 
	{
		// The launch event is static and would otherwise keep calling into this destroyed
		// component.
		ShooterInput.ShooterLaunchedEvent -= ShooterLaunched;

		if (m_Shadow)
		{
			Destroy(m_Shadow);
		}
	}

	private void FixedUpdate()
	{
		// Only the instance that drives physics (single player or network sender) measures motion;
		// receivers keep the last value set.
		if(!GameManager.Instance.isMultiplayer() || NetworkRigidbodyManager.Instance.Sender) {
			FakeVelocity = transform.position - m_PreviousPosn;
		}
		
		if(m_VelocityDirty && GetCachedComponent<Rigidbody>().constraints == RigidbodyConstraints.None)
		{
			// Rolls the ball about a horizontal axis perpendicular to its travel, in degrees
			// scaled by 100: a step of +0.02 in x gives Rotate(0, 0, -2). Skipped while
			// constraints freeze the body.
			transform.Rotate(new Vector3(FakeVelocity.z, 0, -FakeVelocity.x) * 100.0f);
			m_VelocityDirty = false;
		}

		// Stored after use so the next step's difference covers exactly one step.
		m_PreviousPosn = transform.position;
		// Find the player's resting position to end the turn.
		if(GameManager.Instance.IsActivePlayer() == !m_Remote)
		{
			// Reached only when IsActivePlayer() matches !m_Remote, that is the local player on
			// its turn or the remote one on its turn; every other case counts as done at once. The
			// turn ends only after a launch, once the body sleeps and the Special reports done.
			if(m_ShooterLaunched && GetCachedComponent<NetworkRigidbody>().IsSleeping)
			{
				// If the Shooter stops moving on its own, fire it once.
				if(!m_FiredMotionStop)
				{
					m_FiredMotionStop = true;
					
					if(Player.MotionStoppedEvent != null)
					{
						Player.MotionStoppedEvent(this);
					}
				}

				DoneTurn = true;

				// Special still in use?
				Special special = GetCachedComponent<Special>();

				DoneTurn = DoneTurn && special.DoneTurn;
			}
		}
		else
		{
			DoneTurn = true;
		}

		// KnockOut functionality.
		if(!GetCachedComponent<BoundsCheck>().InBounds && !KnockOutLockOut)
		{
			// Lock first, so later steps while still out of bounds don't repeat the knockout.
			KnockOutLockOut = true;
			
			KnockOut();
		}

		if(!m_SkipVelocityUpdate)
		{
			// Keeps the pre-impact velocity that OnCollisionEnter reflects, unless an injected
			// value must survive this step.
			m_OldVelocity = GetCachedComponent<Rigidbody>().velocity;
		}

		m_SkipVelocityUpdate = false;

	}

	void OnCollisionEnter(Collision other)
	{
		// Network receivers take their motion from the sender, so they skip all collision
		// responses.
		if (GameManager.Instance.isMultiplayer () && !NetworkRigidbodyManager.Instance.Sender)
						return;
		
		if (other.gameObject.CompareTag ("Obstacle") || other.gameObject.CompareTag ("KnockOut")) {
						if (other.contacts.Length >= 1) {
								ContactPoint c = other.contacts [0];

								// Mirrors the old velocity about the first contact normal: (3,0,0)
								// against normal (-1,0,0) becomes (-3,0,0), with no speed lost.
								GetCachedComponent<Rigidbody> ().velocity = Vector3.Reflect (m_OldVelocity, c.normal); 

						}
				}

		// Also called from OnCollisionExit, so the baton can pass at either end of a contact.
		BatonPass(other);

		
		if(GameManager.Instance.isMultiplayer() && !NetworkRigidbodyManager.Instance.Sender)
			return;


		if(GameManager.Instance.GetActivePlayer())
		{
			if(other.gameObject.CompareTag("Shooter") || other.gameObject.CompareTag("Darble"))
			{
				// Touching another ball ends the scratch and the bank count for this shot.
				m_Scratched = false;
				if(CountingBanks)
				{
				Player remote_player = other.gameObject.GetComponent<Player>();
				Darble remote_darble = other.gameObject.GetComponent<Darble>();
				if(remote_player != null)
					remote_player.StoredBanks = Banks;
					
				if(remote_darble != null)
					remote_darble.StoredBanks = Banks;
				}
				Banks = 0;
				CountingBanks = false;
			}	
			else if(other.gameObject.CompareTag("Obstacle"))
			{
				// Only obstacles hit before the first ball contact count as banks.
				if(CountingBanks)
					Banks++;
			}
		}
	}
	
	void OnCollisionExit(Collision other)
	{
		BatonPass(other);

	}

	/// <summary>
	/// Passes the baton on as ComboBaton+1 to a Player or Darble that hasn't had it yet, and zeroes
	/// the holder. For example, the active player holds 1, hits a Darble, the Darble gets 2 and the
	/// player 0. An obstacle hit drops 1 or 2 to 0, but 3 or more is kept.
	/// </summary>
	void BatonPass(Collision other)
	{
		if(GameManager.Instance.isMultiplayer() && !NetworkRigidbodyManager.Instance.Sender)
			return;

		
		if(other.gameObject.CompareTag("Shooter") || other.gameObject.CompareTag("Darble"))
		{
			if(ComboBaton > 0)
			{
	
					Player remote_player = other.gameObject.GetComponent<Player>();
					Darble remote_darble = other.gameObject.GetComponent<Darble>();
				
					if(remote_player != null &&!remote_player.HadComboBaton)
					{
						remote_player.ComboBaton = ComboBaton + 1;
						remote_player.HadComboBaton = true;
						ComboBaton = 0;
			
					}
			
					if(remote_darble != null && !remote_darble.HadComboBaton)
					{
						remote_darble.ComboBaton = ComboBaton + 1;
						remote_darble.HadComboBaton = true;
						ComboBaton = 0;			
					}
				
			}
			
		}
		else if(other.gameObject.CompareTag("Obstacle"))
		{
			if(ComboBaton <= 2)
				ComboBaton = 0;
		}
	}

	/// <summary>
	/// Pushes a nearly stopped ball (old speed under 0.1) out along the contact normal by 0.1 of
	/// velocity, regardless of mass, so it doesn't stay pressed into an obstacle or KnockOut
	/// object.
	/// </summary>
	void OnCollisionStay(Collision other) 
	{		
		if(GameManager.Instance.isMultiplayer() && !NetworkRigidbodyManager.Instance.Sender)
			return;


		if(other.gameObject.CompareTag("Obstacle")  || other.gameObject.CompareTag ("KnockOut")) 
		{
			if(other.contacts.Length >= 1)
			{
				ContactPoint c = other.contacts[0];
				if(m_OldVelocity.magnitude < 0.1f)
				{
					GetCachedComponent<Rigidbody>().AddForce(c.normal*0.1f, ForceMode.VelocityChange);
				}
			}
		}
	}

	/// <summary>
	/// Fires while this collider is a trigger (SetCollision(false)). Any rigidbody inside moving
	/// slower than 1 is raised to speed 1 in the same direction: (0.3,0,0.4) becomes (0.6,0,0.8). A
	/// body at rest normalizes to zero and stays at rest.
	/// </summary>
	void OnTriggerStay(Collider other)
	{
		if(GameManager.Instance.isMultiplayer() && !NetworkRigidbodyManager.Instance.Sender)
			return;

		Rigidbody rigidbody = other.gameObject.GetComponent<Rigidbody>();
		
		if(rigidbody != null)
		{
			float min_speed = 1.0f;
			
			if(rigidbody.velocity.magnitude < min_speed)
			{
				Vector3 velocity = rigidbody.velocity.normalized * min_speed;
				
				Darble darble = other.GetComponent<Darble>();
				Player player = other.GetComponent<Player>();
				
				if(darble != null)
				{
					// Tells the other ball about the new speed so its next FixedUpdate keeps it as
					// the old velocity.
					darble.VelocityUpdate(velocity);
				}
				
				if(player != null)
				{
					player.VelocityUpdate(velocity);
				}

				rigidbody.velocity = velocity;
			}
		}
	}
	
	public void SetStartPos(Vector3 startpos)
	{
		// Respawn uses this as the point from which it searches for free space.
		m_StartPosition = startpos;
	}
	
	public Vector3 GetStartPos()
	{
		return m_StartPosition;
	}

	/// <summary>
	/// Sets up the ball once per spawn: the remote flag picks the input component, and shooter data
	/// sets mass, top speed, special cost and charges. The model arrives later through a callback.
	/// </summary>
	public void Initialize(bool remote, ShooterData shooter)
	{
		m_Remote = remote;
		
		m_ShooterLaunched = false;
		DoneTurn = false;
		LoseLife = false;

		m_PreviousPosn = transform.position;
		
		m_StartPosition = transform.position;
		
		// FixedUpdate, KnockOut and TurnEnd read this component through GetCachedComponent.
		gameObject.AddComponent<NetworkRigidbody>();

		Special special = Special.AddSpecialForType(gameObject, shooter.SpecialIndex);
		// exception if shooter is null
		if(shooter != null)
		{
			// Everything in this block depends on the shooter data; without it there's no mass,
			// top speed or Charge component.
			m_Shooter = shooter;
			GetCachedComponent<Rigidbody>().mass = shooter.Mass;
			MaxVelocityMagnitude = m_Shooter.MaxSpeed;

			special.SetCost(1);
			// ChargesAvailable is passed for both arguments.
			gameObject.AddComponent<Charge>().Initialize(m_Shooter.ChargesAvailable, m_Shooter.ChargesAvailable);
			

		}

		// Add the input component depending on whether the player is local or remote.
		if(m_Remote)
		{
			// If we're using local AI, use the AI shooter, otherwise it's networkinput.
			if (GameManager.Instance.Mode == GameManager.GameMode.BOT) {
				// A remote seat in BOT mode is driven by the bot input; otherwise it comes from
				// the network.
				m_ShooterInput = gameObject.AddComponent<ShooterInputBot>();
			} else {
				m_ShooterInput = gameObject.AddComponent<ShooterInputNetwork>();
			}
		}
		else
		{
			m_ShooterInput = gameObject.AddComponent<ShooterInputLocal>();
		}

		// Input stays off until TurnStart grants it.
		m_ShooterInput.InputActive = false;

		if (m_Shooter != null) {
			// Once loaded, the model is parented to this ball at half scale and lowered by half
			// that scale (0.25). It is put on the Shooter layer and textured with User.Me.Picture.
			ShooterLoader.LoadShooterAnimation (m_Shooter, obj => {
				if(obj != null)
				{
					m_ShooterModel = obj.GetComponent<OpenShooterController>();
				
					m_ShooterModel.transform.parent = transform;
					m_ShooterModel.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
					m_ShooterModel.transform.localPosition = new Vector3(0.0f, -(m_ShooterModel.transform.localScale.y / 2.0f), 0.0f);
					m_ShooterModel.transform.localRotation = Quaternion.identity;

					NGUITools.SetLayer(m_ShooterModel.gameObject, LayerMask.NameToLayer("Shooter"));
				
					ShooterLoader.ApplySpecialTexture(obj, User.Me.Picture);
				}
				else
				{
					Debug.LogError("Player::Initialize() -> Shooter animation not loaded or not found!");
				}
			}, null, 0.5f);
		}
	}

	/// <summary>
	/// Creates the invisible clone at most once; a second call only runs the callback. Needs
	/// LoadShadow and the model load to have finished first. The shadow is hidden while the clone
	/// is built and shown again before the transform animation, and the callback runs when that
	/// animation ends.
	/// </summary>
	public void LoadAltModel(Callback cb = null) {
		if (m_InvisibleClone) {
			if (cb != null) cb ();
			return;
		}

		m_Shadow.SetActive(false);

		m_InvisibleClone = (GameObject) GameObject.Instantiate(
			m_ShooterModel.gameObject);
		m_InvisibleClone.transform.parent = this.transform;
		m_InvisibleClone.transform.localScale    = new Vector3(0.5f, 0.5f, 0.5f);
		m_InvisibleClone.transform.localPosition = new Vector3(0.0f, -(m_InvisibleClone.transform.localScale.y / 2.0f), 0.0f);
		m_InvisibleClone.transform.localRotation = Quaternion.identity;

		OpenShooterController controller = m_InvisibleClone.GetComponent<OpenShooterController>();

		NGUITools.SetLayer(m_InvisibleClone, LayerMask.NameToLayer("Shooter"));

		Renderer[] renderers = m_InvisibleClone.GetComponentsInChildren<Renderer>();

		// The material is applied whenever GetInvisibleMaterial delivers it, which may be after
		// this method returns.
		m_Shooter.GetInvisibleMaterial((material) => {
			foreach (var rend in renderers) {
				rend.material = material;
			}
		});

		if (controller != null) {
			controller.ShowModel(false);
			m_Shadow.SetActive(true);
			controller.PlayTransform(() => {
				if (cb != null) cb();
			}, true);
		} else {
			Debug.LogError("No OpenShooterController attached to m_InvisibleClone in LoadAltModel");
			if (cb != null) cb();
		}
	}

	/// <summary>
	/// Enabling lets physics move the ball, makes the collider solid, shows the normal model and
	/// removes the invincibility grant. Disabling freezes the ball, turns the collider into a
	/// trigger, swaps in the clone (building it first if needed) and grants invincibility at once.
	/// With a new clone, the callback waits for its animation.
	/// </summary>
	public void SetCollision(bool enabled, Callback cb = null)
	{
		Rigidbody rb = GetCachedComponent<Rigidbody>();
		if(rb)
		{
			rb.constraints = enabled ? RigidbodyConstraints.None : RigidbodyConstraints.FreezeAll;
		}

		SphereCollider collider = GetCachedComponent<SphereCollider>();
		if(collider)
		{
			collider.isTrigger = !enabled;
		}

		if(enabled) {
			if (m_InvisibleClone != null) {
				m_InvisibleClone.GetComponent<OpenShooterController> ().ShowModel (false);
				m_ShooterModel.ShowModel (true);
				m_Shadow.SetActive(true);
			}
			if (cb != null) cb();
			GetCachedComponent<BoundsCheck>().RemoveInvincibilityGrantor(this, INVINCIBILITY_KEY_COLLISON);
		} else {
			if(m_InvisibleClone != null) {			
				m_InvisibleClone.GetComponent<OpenShooterController>().ShowModel(true);
				m_ShooterModel.ShowModel(false);
				m_Shadow.SetActive(false);
				if (cb != null) cb();
			} else {
				Callback load_model = () => {
					m_ShooterModel.ShowModel (false);
					m_Shadow.SetActive(false);
					m_InvisibleClone.GetComponent<OpenShooterController> ().ShowModel (true);
					if (cb != null) cb();
				};

				LoadAltModel(load_model);
			}
			
			GetCachedComponent<BoundsCheck>().AddInvincibilityGrantor(this, INVINCIBILITY_KEY_COLLISON);			
		}
	}
	
	/// <summary>
	/// A hidden (exiled) ball is only marked done. Otherwise it is exiled, its special is cancelled
	/// and bank counting stops. An automatic respawn starts only in single player, outside BOT
	/// mode, for the active player.
	/// </summary>
	public void KnockOut()
	{
		if(Hidden)
		{
			DoneTurn = true;
			return;
		}

		Exile();
		
		if(!GameManager.Instance.isMultiplayer() && GameManager.Instance.GetActivePlayer() == this &&
				GameManager.Instance.Mode != GameManager.GameMode.BOT) {
			StartCoroutine(WaitAndRespawn(null));
		}

		// Make sure the special gets cancelled and the aim line "seen" when knocked out.
		Special special = GetCachedComponent<Special>();

		if(special != null)
		{
			special.Cancel();
		}
		
		CountingBanks = false;

		if(Player.KnockedOutEvent != null)
		{
			if (!GameManager.Instance.CheckOver()) {
				Player.KnockedOutEvent (this);
			} else {
				Debug.LogWarning ("Player knocked out past end of game. Does not cout.");
			}
		}
		
		if(NetworkRigidbodyManager.Instance.Sender)
		{
			
			NetworkRigidbody nrb = GetCachedComponent<NetworkRigidbody>();
			if(nrb != null)
			{
				nrb.AddFlag("knockout");
				// Three flags are added in this order: marker, baton value, stored banks.
				nrb.AddFlag(ComboBaton.ToString());
				nrb.AddFlag(StoredBanks.ToString());

				
			}
		}
		
		DoneTurn = true;

		m_KnockedOut = true;
	}
	
	/// <summary>
	/// Puts the sphere just above the floor and returns the first free spot. It tries the start
	/// first, then rings spaced radius+0.1 apart out to 1.5, at 37 angles from 0 to 360 in steps of
	/// 10. With radius 0.5 the rings are 0.6 and 1.2, giving 74 probes. If all are blocked it
	/// returns the start anyway.
	/// </summary>
	private Vector3 FindClearPosition(Vector3 startPosn, float radius)
	{
		startPosn.y = radius + 0.01f; // Sit on top of the playfield. Almost.
		
		if(!Physics.CheckSphere(startPosn, radius))
		{
			Debug.DrawRay(startPosn, Vector3.up, Color.green, 3.0f);
			return startPosn;
		}
		
		for(float tryRadius = (radius + 0.1f); tryRadius <= 1.5f; tryRadius += radius + 0.1f)
		{
			for(float angle = 0.0f; angle <= 360.0f; angle += 10.0f)
			{
				Vector3 direction = Quaternion.AngleAxis(angle, Vector3.up) * (Vector3.forward * tryRadius);
				
				Vector3 waypoint = startPosn + direction;
				
				Debug.DrawLine(startPosn, waypoint, Color.blue, 3.0f);
				
				if(!Physics.CheckSphere(waypoint, radius))
				{
					Debug.DrawRay(waypoint, Vector3.up, Color.green, 3.0f);
					return waypoint;
				}
				else
				{
					Debug.DrawRay(waypoint, Vector3.up, Color.red, 3.0f);
				}
			}
		}
		
		return startPosn;
	}

	// Wait for the board to be clear, then respawn.
	private IEnumerator WaitAndRespawn(Callback cb = null)
	{
		// Polls once per frame and skips destroyed entries and objects without a Darble; it stops
		// scanning at the first Darble still moving. It always waits at least one frame, even with
		// no Darbles.
		bool doneTurn;
		do
		{
			// Wait for all Darbles to be done with motion.
			doneTurn = true;
			foreach(GameObject darbleGO in GameManager.Instance.Darbles)
			{
				if(!darbleGO) continue;
				Darble darble = darbleGO.GetComponent<Darble>();
				if (!darble) continue;

				doneTurn = doneTurn && darble.DoneTurn;

				if(!doneTurn)
				{
					break;
				}
			}
			
			yield return null;
		}
		while(!doneTurn);

		Respawn(cb);
	}

	public bool OffPlayfield()
	{
		// True at a distance of 20 or more from the world origin, measured in 3D.
		return (Vector3.Distance(transform.position, Vector3.zero) >= (14 + 6));
	}

	/// <summary>
	/// Checking this == null catches a destroyed Unity object. InBounds is reset at once. After
	/// RespawnTime the ball finds a clear spot and shows the return marker. Two timers are then
	/// started from that callback: after 0.17 s the ball moves there unfrozen and Respawned fires,
	/// and after 1.0 s it is unhidden and input is restored for the side whose turn it is.
	/// </summary>
	public void Respawn(Callback cb = null)
	{
		if(this == null)
		{
			return;
		}
		
		BoundsCheck boundsCheck = GetCachedComponent<BoundsCheck>();
		if(boundsCheck != null)
		{
			boundsCheck.InBounds = true;
		}
		else
		{
			Debug.LogError("Player::Respawn -> BoundsCheck is null!");
		}
		
		GameManager.Instance.waitForTimeCo(RespawnTime, () =>
		{
			if(this == null)
			{
				return;
			}
			
			Vector3 clearPosn = m_StartPosition;
			
			SphereCollider sc = GetCachedComponent<SphereCollider>();
			if(sc != null)
			{
				clearPosn = FindClearPosition(m_StartPosition, sc.radius);
			}
			
			// Move throbber to start position of the shooter to be respawned.
			CPlayField.Instance.ShowShooterReturn(clearPosn);
			
			// Wait for the animation to finish before moving the shooter.
			
			GameManager.Instance.waitForTimeCo(0.17f, () =>
			{
				// If the shooter were to suddenly move, it would affect the throbber hit detection.
				transform.position = clearPosn;

				// Moving before the body is unfrozen and zeroed keeps any earlier motion from
				// carrying over.
				Rigidbody rigidbody = GetCachedComponent<Rigidbody>();
				if (rigidbody) {
					rigidbody.velocity = Vector3.zero;
					rigidbody.angularVelocity = Vector3.zero;
					rigidbody.useGravity = true;
					rigidbody.constraints = RigidbodyConstraints.None;
				}
				
				if(Player.RespawnedEvent != null)
				{
					Player.RespawnedEvent(this);
				}

				if(cb != null)
				{
					cb();
				}
			});
			
			
			GameManager.Instance.waitForTimeCo(1.0f, () =>
			{
				// Hide shooter until the throbber leaves (this should be precise).
				Hidden = false;

				// Now give up control of the shooter.
				if(m_ShooterInput != null)
				{
					m_ShooterInput.InputActive = (GameManager.Instance.IsActivePlayer() == !m_Remote);
				}
			});
		
		});
	}
	
	public void Exile()
	{
		// Give up control of the shooter, make it invisible and prevent it from acting or being acted upon.
		m_ShooterInput.InputActive = false;

		// Needs Initialize to have run, since m_ShooterInput is read without a check.
		Rigidbody rigidbody = GetCachedComponent<Rigidbody>();
		
		if (rigidbody != null)
		{
			rigidbody.useGravity = false;
			rigidbody.velocity = Vector3.zero;
			rigidbody.angularVelocity = Vector3.zero;
			rigidbody.constraints = RigidbodyConstraints.FreezeAll;
		}
		
		for(int i = 0; i < GameManager.Instance.Players.Length; i++)
		{
			if(GameManager.Instance.Players[i] == this)
			{
				// The marker is chosen by this player's index in GameManager.Players; with no such
				// object the ball stays frozen where it is.
				GameObject exile = GameObject.Find("Exile-" + i);
				if (exile != null) {
					transform.position = exile.transform.position;
				}
				break;
			}
		}
		
		Hidden = true;
	}
	
	/// <summary>
	/// Each TurnStart should be matched by a TurnEnd, which removes the launch subscription added
	/// here. Turn flags are reset, the active player gets baton 1, and its first such turn turns
	/// collision on.
	/// </summary>
	public void TurnStart()
	{
		if(this == null)
		{
			return;
		}
		
		// Take control of the shooter.
		KnockOutLockOut = false;
		// Clearing the lock lets the next out-of-bounds step knock the ball out again.
		m_KnockedOut = false;
		m_Scratched = true;

		Special special = GetCachedComponent<Special>();
		special.TurnStart(m_Remote);

		ShooterInput.ShooterLaunchedEvent += ShooterLaunched;

		// Player is active and local or inactive and remote. It will spin up forever otherwise.
		m_ShooterInput.InputActive = (GameManager.Instance.IsActivePlayer() == !m_Remote) && !Hidden;
		
		// Give first player "combo baton"
		if(GameManager.Instance.Players[GameManager.Instance.ActivePlayer] == this)
		{
			if(m_FirstTurn) {
				m_FirstTurn = false;
				SetCollision(true, null);
			}
			ComboBaton = 1;
			HadComboBaton = true;
		}
		
		EnableOrDisableParticles(false);

		m_FiredMotionStop = false;
		LoseLife = false;

		// If its the start of a turn where the bot always uses special, use it.
		if(GameManager.Instance.GetActivePlayer() == this) {
			// A bot that wants its special uses it before shooting.
			ShooterInputBot bot = GetCachedComponent<ShooterInputBot>();
			if (CanUseSpecial() && bot != null && bot.ShouldUseSpecial()) {
				UseSpecial();
			}
		}
	}
	
	/// <summary>
	/// Closes the turn and clears launch state. A local active player who could have used the
	/// special but didn't, and who was neither knocked out nor scratched, sends special_ready. The
	/// condition passes only with a local input and User.Me set. For network input,
	/// RemoteSpecialReady fills the charge to ChargeMax and is then cleared.
	/// </summary>
	public void TurnEnd()
	{
		if(this == null || GameManager.Instance == null)
		{
			return;
		}

		Special special = GetCachedComponent<Special>();
		special.TurnEnd();

		ShooterInput.ShooterLaunchedEvent -= ShooterLaunched;

		if(m_ShooterInput != null) m_ShooterInput.InputActive = false;

		EnableOrDisableParticles(false);
		
		m_ShooterLaunched = false;
		DoneTurn = false;
		LoseLife = false;

		if(GameManager.Instance.GetActivePlayer() == this && CanUseSpecial() && !m_SpecialUsed)
		{
			ShooterInputLocal local = GetCachedComponent<ShooterInputLocal>();
			
			if ((local != null && User.Me != null) || local == null) {
				if(this.GetCachedComponent<Charge>() != null && !m_KnockedOut && !m_Scratched && local != null)
				{
					if(CanUseSpecial())
					{
						NetworkRigidbody nrb = GetCachedComponent<NetworkRigidbody>();
						if(nrb != null)
						{
							nrb.AddFlag("special_ready");
						}
					}
				}
			}
		}


		if(GameManager.Instance.GetActivePlayer() == this && CanUseSpecial()) 
		{
			if(this.GetCachedComponent<ShooterInputNetwork>() != null && RemoteSpecialReady)
			{
				Charge charge = GetCachedComponent<Charge>();
				charge.ModifyCharge(charge.ChargeMax);
			}

			RemoteSpecialReady = false;
		}

		// Cleared last because CanUseSpecial above still reads it.
		m_SpecialUsed = false;
	}

	/// <summary>
	/// Network input depends only on RemoteSpecialReady. Otherwise the Special and Charge are both
	/// needed, and nothing is usable before turn 2. A local player needs a free or paid extra not
	/// yet spent, or a charge above 0; a bot needs a charge. Neither may have used it this turn.
	/// Example: local player, ExtraUsed true, charge 0 gives false.
	/// </summary>
	public bool CanUseSpecial() {
		if(GetCachedComponent<ShooterInputNetwork>() != null) {
			return RemoteSpecialReady;
		}

		Charge   charge = GetCachedComponent<Charge>();
		if (GetCachedComponent<Special> () == null || charge == null) {
			return false;
		}

		if (CPlayField.Instance.TurnCount < 2) {
			return false;
		}

		if (GetCachedComponent<ShooterInputLocal>() != null) {
			bool extraReady = !ExtraUsed 
				&& ((User.Me.IsFreeSuperReady && ConfigData.FreeExtraEnabled)
					|| (User.Me.PremiumCount >= ConfigData.ExtraSuperCost && ConfigData.PaidExtraEnabled));
			
			if(!extraReady && charge.ChargeValue <= 0) {
				return false;
			}
		} else { // AI Cannot use free or paid specials, must be charged to use it
			return !m_SpecialUsed && charge.ChargeValue > 0;
		}
		
		return !m_SpecialUsed;
	}
	
	public void UseSpecial()
	{
		ShooterInputLocal local = GetCachedComponent<ShooterInputLocal>();
		if (local != null) {
			local.SuperEnabled = true;
		}

		Special special = GetCachedComponent<Special>();
		
		if(GetCachedComponent<Charge>() != null && special != null)
		{
			// Marks the special used so CanUseSpecial refuses it for the rest of the turn.
			m_SpecialUsed = true;
			special.Use(false);
		}
		else
		{
			Debug.LogError("Player.UseSpecial() called when either m_Charge or m_Special was NULL.");
		}
	}

	public void TapUse()
	{
		// If the special has a throwable trigger, trigger that by tapping the sphere.
		Special special = GetCachedComponent<Special>();
		// Only forwards the tap; the Special decides what it does.
		if(special != null)
		{
			special.TapUse();
		}
	}

	/// <summary>
	/// Full cycle: turn to face the rival, open, onOpen, wait Special.WaitTime, close, unfreeze,
	/// onClose.
	/// </summary>
	public void TransformModel(Callback onOpen = null, Callback onClose = null)
	{
		StartCoroutine(StartTransform(onOpen, onClose));
	}

	public void OpenModel(Callback onOpen = null, bool altModel = false)
	{
		StartCoroutine(StartOpenModel(onOpen, altModel));
	}

	/// <summary>
	/// Turns over about a third of a second (progress grows by deltaTime×3) toward the rival, or
	/// toward the origin if there is none or it is hidden. Then it freezes the ball and plays the
	/// opening animation. The ball stays frozen until CloseModel; altModel needs the clone to
	/// exist.
	/// </summary>
	IEnumerator StartOpenModel(Callback onOpen, bool altModel) {

		OpenShooterController model = altModel ? m_InvisibleClone.GetComponent<OpenShooterController>() : m_ShooterModel;

		float animSpeed = 3.0f;
		float progress = 0.0f;

		Quaternion rot = transform.rotation;
		Player opponent = GameManager.Instance.GetRivalPlayer(this);
		
		Vector3 targetPos = Vector3.zero;
		
		if(opponent != null && !opponent.Hidden)
		{
			targetPos = opponent.GetCachedComponent<Transform>().position;
		}
		
		Vector3 forward = targetPos - transform.position;
		forward.y = 0.0f;
		
		Quaternion endRot = Quaternion.LookRotation(forward, Vector3.up);

		while(progress < 1.0f)
		{
			transform.rotation = Quaternion.Lerp(rot, endRot, progress);
			yield return new WaitForEndOfFrame();
			progress += Time.deltaTime * animSpeed;
		}
		
		transform.rotation = endRot;
		
		// Freeze the shooter while the transform animation happens.
		GetCachedComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeAll;
		
		model.PlayReverseTransform(m_TransformSpeed, false, () =>
		{
			if(onOpen != null) {
				onOpen();
			}
		});
	}

	public void CloseModel(Callback onClose = null, bool altModel = false) {

		OpenShooterController model = altModel ? m_InvisibleClone.GetComponent<OpenShooterController>() : m_ShooterModel;

		// Unfreezes only once the closing animation's callback runs.
		model.PlayTransform(m_TransformSpeed, false, () =>
		{
			// Give up control of the shooter.
			GetCachedComponent<Rigidbody>().constraints = RigidbodyConstraints.None;

			if(onClose != null) {
				onClose();
			}
		});
	}

	public OpenShooterController GetModel()
	{
		return m_ShooterModel;
	}

	/// <summary>
	/// Called by another ball's OnTriggerStay so this ball's next FixedUpdate keeps the speed it
	/// was given.
	/// </summary>
	public void VelocityUpdate(Vector3 velocity)
	{
		m_OldVelocity = velocity;
		m_SkipVelocityUpdate = true;
	}

	/// <summary>
	/// Puts back the velocity from the previous step, undoing the latest contact response, and
	/// keeps it through the next step.
	/// </summary>
	public void IgnoreCollision()
	{
		GetCachedComponent<Rigidbody>().velocity = m_OldVelocity;
		m_SkipVelocityUpdate = true;
	}
	
	/// <summary>
	/// A local input shoots a zero vector and a bot skips; network input has no branch here.
	/// </summary>
	public void SkipTurn()
	{
		ShooterInputLocal sinl = GetCachedComponent<ShooterInputLocal>();
		if (sinl != null)
		{
			sinl.Shot(Vector3.zero);
		}

		ShooterInputBot sinb = GetCachedComponent<ShooterInputBot> ();
		if (sinb != null)
		{
			sinb.Skip();
		}
	}
	
	/// <summary>
	/// Must run before LoadAltModel or SetCollision touch m_Shadow. The shadow follows at offset
	/// (0,0,-0.25), and its DarbleShadow child is hidden.
	/// </summary>
	public void LoadShadow()
	{
		m_Shadow = Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/Shadow")) as GameObject;
		m_Shadow.GetComponent<Follow>().SetFollow(gameObject, new Vector3(0.0f, 0.0f, -0.25f));
		m_Shadow.transform.Find("DarbleShadow").gameObject.SetActive(false);
	}

	IEnumerator StartTransform(Callback onOpen, Callback onClose)
	{
		float animSpeed = 3.0f;
		float progress = 0.0f;
		
		Quaternion rot = transform.rotation;
		Player opponent = GameManager.Instance.GetRivalPlayer(this);
		
		Vector3 targetPos = Vector3.zero;
		
		if(opponent != null && !opponent.Hidden)
		{
			targetPos = opponent.GetCachedComponent<Transform>().position;
		}
		
		Vector3 forward = targetPos - transform.position;
		forward.y = 0.0f;
		
		Quaternion endRot = Quaternion.LookRotation(forward, Vector3.up);

		
		while(progress < 1.0f)
		{
			transform.rotation = Quaternion.Lerp(rot, endRot, progress);
			yield return new WaitForEndOfFrame();
			progress += Time.deltaTime * animSpeed;
		}
		
		transform.rotation = endRot;

		// Freeze the shooter while the transform animation happens.
		GetCachedComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeAll;
		
		m_ShooterModel.PlayReverseTransform(m_TransformSpeed, false, () =>
			                                    {
			if(onOpen != null) {
				onOpen();
			}
			
			// The second half starts only after the open animation has finished.
			StartCoroutine(FinishTransform(onClose));
		});
	}

	IEnumerator FinishTransform(Callback onClose)
	{
		// The hold time between opening and closing comes from the Special.
		float waitTime = GetCachedComponent<Special>().WaitTime;

		yield return new WaitForSeconds(waitTime);

		m_ShooterModel.PlayTransform(m_TransformSpeed, false, () =>
		{
			// Give up control of the shooter.
			GetCachedComponent<Rigidbody>().constraints = RigidbodyConstraints.None;
			
			if(onClose != null)
			{
				onClose();
			}
		});
	}
	

	/// <summary>
	/// Turned off at TurnStart and TurnEnd and on at launch, so the trail shows only while a shot
	/// is in flight.
	/// </summary>
	private void EnableOrDisableParticles(bool particlesEnabled)
	{
		ParticleSystem[] particleSystems = GetComponentsInChildren<ParticleSystem>();
		foreach(ParticleSystem ps in particleSystems)
		{
			if(ps != null)
			{
				ps.enableEmission = particlesEnabled;
			}
		}
	}
	
	/// <summary>
	/// The static event fires for every input, so only a launch from this ball's own object counts.
	/// It arms the rest check in FixedUpdate and turns input off so the ball can't be launched
	/// twice.
	/// </summary>
	private void ShooterLaunched(ShooterInput sender, Vector3 launchVector)
	{
		if(this != null && sender != null && sender.gameObject == this.gameObject)
		{
			m_ShooterLaunched = true;

			if(m_ShooterInput != null) m_ShooterInput.InputActive = false;
			
			EnableOrDisableParticles(true);
		}
	}
}
