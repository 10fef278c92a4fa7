/*
 * Runs the level-select scene. Awake resets per-visit DataStore keys, decides whether popups are
 * suppressed and hooks global events, and Start fetches player info and calls Initialize whether
 * the fetch succeeds or fails. Initialize creates one BattleSelectItem per tier and then starts
 * coroutines: GetImages loads tier assets one at a time, WaitThenCenter focuses the last-viewed
 * tier, and WaitAndRedeem turns queued star rewards into popups before releasing TouchBlocker. The
 * tutorial step, shooter sprite, startup popups and shooter download follow. OnDestroy undoes the
 * event hooks and the static Instance.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

[TutorialStepAttribute(0)]
public sealed class LevelSelect : TutorialStepComponent
{
	#region MemberVars

	/// <summary>
	/// Object references...
	/// </summary>
	public static LevelSelect Instance;
	public CHeaderBar HeaderBar;
	[Header("Battle Area")]
	public GameObject BattleButtonPrefab;
	public UIGrid BattleSelectArea;
	public UICenterOnChild CenterChild;
	public UILabel engTitle;
	public GameObject otherLangTitle;
	public UILabel engLevelSelectTitle;
	public GameObject otherLangLevelSelectTitle;
	public UI2DSprite ShooterClosedSprite;

	[Header("Buttons")]
	public UIWidget ShopButton;
	public UIWidget CollectionButton;

	[Header("Quests")]
	public UIPanel QuestsPanel;

	/// <summary>
	/// Private member variables.
	/// </summary>
	private List<BattleSelectItem> m_BattleTierEntries = new List<BattleSelectItem>();
	/// <summary>
	/// Only ever cleared in OnDestroy.
	/// </summary>
	private List<FriendData> m_FriendEntries = new List<FriendData>();
	/// <summary>
	/// Static, so it survives scene reloads. OnCenter updates it and Initialize recenters on it; it
	/// defaults to the home tier.
	/// </summary>
	public static string PrevTier = "home";

	[HideInInspector] public bool SelectingLevel = false;

	private bool m_SuppressPopops = false;

	private bool m_HasStep = false;

	bool m_StarUnlocked = false;
	bool m_PlanetWasUnlocked = false;

	[Header("Debug")]
	public GameObject DebugButton;
	public GameObject DebugMenu;
	public GameObject TouchBlocker;
	#endregion

	#region Implemented Interfaces
	#endregion

	#region Public Interface

	void Awake()
	{
		GroupManager.FlushUserCache();

		// True only for a visit that arrives with an invite URL stored and no tutorial step
		// running. It skips reward redemption, the startup popups and the shooter download, and is
		// passed inverted to each tier item. The key is removed right away, so only this one load
		// is affected.
		m_SuppressPopops = DataStore.Has("inviteUrl") && !CurrentStep.HasValue;

		DataStore.Remove("inviteUrl");

		// Both subscriptions made here are removed in OnDestroy; without that, handlers from a
		// destroyed screen would stay attached to the static events.
		LevelTransitionManager.OnDoubleLoad += OnDoubleLoad;

		//save a reference for later!
		Instance = this;

		SoundManager.PlayBaseMusic();

		//set the header back button here!
		CGlobals.backButtonPressedEvent += HeaderBar.OnBasePressed;


		//	Remove the level indicator since this is the start screen
		DataStore.Remove("level");

		//	Set default game mode - Single Turn mode no longer exists, it's now consumed by Multi Turn mode
		//		so keep that as the default, the getlevels call will set this properly
		DataStore.Add("gamemode", GameManager.GameMode.MULTI_TURN);

		//Needed to not get infinite spin
		if ((User.Me.TutorialStep != 0 || User.Me.QueuedStarRewards.Count == 0) && User.Me.TutorialStep != TutorialStep.COMPLETED)
		{
			// Forces completion unless the tutorial is already COMPLETED, or the user is still at
			// step 0 with queued star rewards. For example, step 0 with two queued rewards keeps
			// the tutorial running, while step 0 with none completes it.
			TutorialStep.ForceCompleteTutorial();
		}
	}

	void Start()
	{
		CenterChild.onCenter = OnCenter;

		// An empty language preference counts as English.
		if (UserPreferences.Lang == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH] || string.IsNullOrEmpty(UserPreferences.Lang))
		{
			engTitle.enabled = true;
			engLevelSelectTitle.enabled = true;
			otherLangTitle.SetActive(false);
			otherLangLevelSelectTitle.SetActive(false);
		}
		else
		{
			engTitle.enabled = false;
			engLevelSelectTitle.enabled = false;
			otherLangTitle.SetActive(true);
			otherLangLevelSelectTitle.SetActive(true);
		}


		// The same Initialize runs on success and on NetworkException, so the screen is built even
		// offline from whatever user data is already loaded.
		User.GetPlayerInfoWithStats(delegate (User user)
		{
			Initialize();
		}, false,
delegate (NetworkException error)
{
    Initialize();
});
	}

	void OnDestroy()
	{
		LevelTransitionManager.OnDoubleLoad -= OnDoubleLoad;
		CGlobals.backButtonPressedEvent -= HeaderBar.OnBasePressed;
		//clear the data for the cached friend entries!
		m_FriendEntries.Clear();
		//clear the save
		Instance = null;

		DataStore.Remove("planetUnlock");
	}

	public void EnableDisableBattlePlayButtons(bool enable)
	{
		if (m_BattleTierEntries != null)
		{
			for (int i = 0; i < m_BattleTierEntries.Count; i++)
				m_BattleTierEntries[i].EnableDisablePlayButton(enable);
		}

		if (HeaderBar != null)
			HeaderBar.EnableDisableButtons(enable);
	}

	/// <summary>
	/// Linear search that returns the first entry whose tier id matches, or null if none does.
	/// </summary>
	public BattleSelectItem FindPlanetByID(string tierId)
	{
		for (int i = 0; i < m_BattleTierEntries.Count; i++)
		{
			if (tierId == m_BattleTierEntries[i].Tier.ItemId)
			{
				return m_BattleTierEntries[i];
			}
		}

		return null;
	}

	#endregion

	#region Protected Interface
	#endregion

	#region Private Interface

	/// <summary>
	/// At this point the user object should be available.
	/// </summary>
	void Initialize()
	{
		//  Make sure we have the Battle Select Area to fill.
		if (BattleSelectArea == null || BattleButtonPrefab == null)
		{
			//this is very bad...
			return;
		}

		// Check if we have any new planets that are unlocked
		if (User.Me.StarUnlocked != null && User.Me.StarUnlocked.Count > 0)
		{
			// Marks that WaitAndRedeem must wait out the star animation. TouchBlocker stays on
			// until WaitAndRedeem turns it off.
			m_StarUnlocked = true;
			TouchBlocker.SetActive(true);
		}

		Transform tmpPrev = null;
		// Buttons are created in TierData.Tiers order. A prefab lacking BattleSelectItem stops the
		// loop, leaving only the entries created so far.
		foreach (TierData tier in TierData.Tiers)
		{
			GameObject button =
				NGUITools.AddChild(BattleSelectArea.gameObject, BattleButtonPrefab);

			button.transform.localScale = BattleButtonPrefab.transform.localScale;
			BattleSelectItem newEntry = button.GetComponent<BattleSelectItem>();

			if (newEntry == null)
			{
				Destroy(button);
				break;
			}

			m_BattleTierEntries.Add(newEntry);

			// OR-accumulated, so it becomes true if any tier's Initialize returns true.
			// WaitAndRedeem then adds an extra second of delay.
			m_PlanetWasUnlocked |= newEntry.Initialize(tier, m_SuppressPopops == false);

			// Only the first tier matching PrevTier is kept for centering.
			if (tmpPrev == null && newEntry.Tier.ItemId == PrevTier)
				tmpPrev = button.transform;
		}

		StartCoroutine(GetImages());

		// The template is hidden only after all copies exist, so the clones are created active.
		BattleButtonPrefab.SetActive(false);

		// reposition the tiers!
		UIScrollView scrollView = BattleSelectArea.GetComponent<UIScrollView>();

		// The scroll position is reset before the grid lays out the new children.
		if (scrollView != null)
			scrollView.ResetPosition();
		BattleSelectArea.Reposition();

		//	Focus the previously selected tier
		StartCoroutine(WaitThenCenter(tmpPrev));

		if (m_SuppressPopops == false)
			StartCoroutine(WaitAndRedeem());

		StartTutorial();

		if (User.Me.EquippedShooter != null) {
			string ShooterID = User.Me.EquippedShooter.ShooterID;
			ShooterData shooter = ShooterData.GetShooterFromID(ShooterID);
			if (shooter == null) {
				Debug.LogError("LevelSelect::Initialize() -> Cannot find ShooterData for current equipped shooter of: " + ShooterID);
			} else {
				// The sprite is rebuilt from the closed sprite's full texture rather than assigned
				// directly.
				shooter.GetClosedSprite(delegate (Sprite sprite) {
					if (sprite != null) {
						Texture2D texture = sprite.texture;
						if (ShooterClosedSprite != null) {
							ShooterClosedSprite.sprite2D = Sprite.Create(texture, 
								new Rect(0, 0, texture.width, texture.height),
								new Vector2(texture.width/2f, texture.height/2f));
						} else {
								Debug.LogError("ShooterClosedSprite is null and the texture cannot be assigned");
						}
					} else {
						Debug.LogError("LevelSelect::Initialize()::GetClosedSprite -> Null sprite returned for shooter: " + ShooterID);
					}
				});
			}
		}

		if (m_SuppressPopops == false)
		{
			InitializePopups();
			DownloadShooter();
		}


		// Closes the loading screen without waiting for the coroutines started above.
		LevelTransitionManager.Instance.CloseLoad();
	}

	void InitializePopups()
	{
		// The recovery check runs once: RecoveryShown is set even when an email already exists,
		// and a RecoveryPopupLevel of 0 or below disables it.
		if (!UserPreferences.RecoveryShown && (long)(ulong)User.Me.Level >= ConfigData.RecoveryPopupLevel && ConfigData.RecoveryPopupLevel > 0)
		{
			if (string.IsNullOrEmpty(UserPreferences.Email))
			{
				AnalyticsManager.LogEvent("LOGIN.EMAIL_POPUP",
				new Dictionary<string, object> { { "user", User.Me.Uid } });

				PopupManager.SpawnRecovery(delegate (bool result)
				{

				});
			}

			UserPreferences.RecoveryShown = true;
		}

		// Cooldown is in minutes, and last-seen is stored as epoch milliseconds under itemId +
		// "_lastSeen". With no key or an unparsable value, last-seen falls back to the epoch, so
		// the popup shows. With cooldown 60 and a last view 45 minutes ago, it does not show.
		if (ConfigData.StartPopup != null && ConfigData.StartPopup.HasField("itemId"))
		{
			string id = ConfigData.StartPopup.GetField("itemId").str + "_lastSeen";
			int cooldown = (int)ConfigData.StartPopup.GetField("cooldown").n;
			DateTime now = DateTime.UtcNow;
			DateTime lastseen = DateTimeExtensions.Epoch();

			if (PlayerPrefs.HasKey(id))
			{
				long temp = 0;
				long.TryParse(PlayerPrefs.GetString(id), out temp);
				lastseen = DateTimeExtensions.Epoch().AddMilliseconds(temp);
			}

			TimeSpan delta = now - lastseen;

			if (delta.TotalMinutes >= cooldown)
			{
				PlayerPrefs.SetString(id, DateTimeExtensions.TimeStamp(now).ToString());
				PopupManager.SpawnStartPopup(ConfigData.StartPopup);
			}
		}

		if (User.Me.FreeShooter)
		{
			// Cleared before spawning, so the free-shooter popup appears only once.
			User.Me.FreeShooter = false;
			PopupManager.SpawnFreeShooterPopup();
		}

		// The rating prompt shows only while need_rate is 1 and never_rate has never been set.
		if (!PlayerPrefs.HasKey("never_rate") && PlayerPrefs.HasKey("need_rate") && PlayerPrefs.GetInt("need_rate") == 1)
		{
			PopupManager.CreatePopup<RatingPromptPopup>().Initialize(null);
		}
	}

	/// <summary>
	/// Each pass rescans the grid for the first tier not yet FullyInitialized and polls every 0.1s
	/// until its CheckAssets callback fires. Assets therefore load one tier at a time in child
	/// order. The coroutine ends when none remain or the grid is gone, and it depends on
	/// CheckAssets leaving the tier initialized; otherwise the same entry is picked again.
	/// </summary>
	IEnumerator GetImages()
	{
		while (true)
		{
			if (BattleSelectArea == null)
				break;

			BattleSelectItem next = null;

			foreach (Transform child in BattleSelectArea.transform)
			{
				BattleSelectItem childEntry = child.GetComponent<BattleSelectItem>();

				if (childEntry != null && childEntry.Tier != null && !childEntry.Tier.FullyInitialized)
				{
					next = childEntry;
					break;
				}
			}

			if (next == null)
				break;

			bool ready = false;

			next.CheckAssets(delegate ()
			{
				ready = true;
			});

			while (!ready)
			{
				yield return new WaitForSeconds(0.1f);
			}

			yield return null;
		}
	}

	IEnumerator WaitAndRedeem()
	{
		// Rewards wait STAR_WAIT + 1 seconds after a star unlock, plus 1 more if a planet
		// unlocked, so popups do not cover those animations.
		if (m_StarUnlocked)
		{
			// wait for the reward animation to finish
			yield return new WaitForSeconds(BattleSelectItem.STAR_WAIT + 1f);
		}

		if (m_PlanetWasUnlocked)
		{
			yield return new WaitForSeconds(1f);
		}

		if (User.Me.QueuedStarRewards != null && User.Me.QueuedStarRewards.Count > 0)
		{
			TouchBlocker.SetActive(true);

			// On error or an empty response the callback returns and no reward popups appear.
			User.Me.RedeemRewards((NetworkException exception, JSONObject response) =>
			{
				if (exception != null || response == null) // Handle error state
					return;
				// parse thru gachaShooters and retrieve the ShooterInstances
				Queue<ShooterInstance> gachaShooters = new Queue<ShooterInstance>();
				if (response.HasField("gachaShooters")) {
					response.GetField("gachaShooters").list.ForEach(shooter =>
						{
							gachaShooters.Enqueue(new ShooterInstance(shooter));
						});
				}
					

				// Each queued reward gets its own popup, in queue order.
				User.Me.QueuedStarRewards.ForEach(starReward =>
				{
					switch (starReward.rewardType)
					{
					case StarReward.RewardType.Gacha:

						GachaData gacha = GachaData.GetGachaFromID(starReward.itemID);

						string title = Localization.Get("starRewardTitle");
						string description = Localization.Get("youEarnedGacha").Replace("[GACHA]", gacha.Name);
						string button = Localization.Get("okayCaps");

						// m_HasStep is set by tutorial step 0, which replaces the gacha text with
						// the welcome text.
						if (m_HasStep)
						{
							title = Localization.Get("welcomeTitle");
							description = Localization.Get("welcomeBody");
							button = Localization.Get("okCaps");
						}

						PopupManager.SpawnDialog(title, description, new KeyValuePair<string, Callback>(button, delegate
						{
							//Build a list from shooter ids to shooter data
							List<ShooterData> sandboxShooters = new List<ShooterData>();
							foreach (string shooterId in gacha.Shooters)
							{
								sandboxShooters.Add(ShooterData.GetShooterFromID(shooterId));
							}

							// Each confirmed gacha dialog takes the next shooter from the response
							// in arrival order, so the first button pressed gets the first gacha
							// shooter.
							ShooterInstance newInstance = gachaShooters.Dequeue();

							DataStore.Add("gachaInitData", new GachaScreen.InitData(gacha, newInstance.ShooterID, true));


							LevelTransitionManager.Instance.LoadSceneNoFade("Gacha", true);
						}), null);
						break;
					case StarReward.RewardType.Shooter:
						PopupManager.CreatePopup<ShooterPurchasedPopup>().Initialize(
							starReward.itemID, "starRewardTitle", delegate { });

						break;
					case StarReward.RewardType.Cyvavel:
						string cyvavelDescription = Localization.Get("earnedReward");
						cyvavelDescription = cyvavelDescription.Replace("[AMOUNT]", starReward.quantity.ToString());
						cyvavelDescription = cyvavelDescription.Replace("[CURRENCY]", Localization.Get("cyvavel"));

						PopupManager.SpawnDarbleReward("earnedCyvavel",
						                                                        cyvavelDescription, (uint)starReward.quantity, null);
						break;
					case StarReward.RewardType.Premium:
						string premiumDescription = Localization.Get("earnedReward");
						premiumDescription = premiumDescription.Replace("[AMOUNT]", starReward.quantity.ToString());
						premiumDescription = premiumDescription.Replace("[CURRENCY]", Localization.Get("cubes"));

						PopupManager.SpawnBonusPopup("earnedCubes!", premiumDescription,
							(uint)starReward.quantity, new KeyValuePair<string, Callback>("okCaps", null), null);
						break;
					}

				});

			});

			// A fixed one-second wait after sending the request; the response is not awaited
			// before TouchBlocker is released below.
			yield return new WaitForSeconds(1f);
		}

		TouchBlocker.SetActive(false);
	}

	/// <summary>
	/// Waits 0.06s before centering; a null target does nothing. When instant, springStrength is
	/// raised to 1000 for this one CenterOn call and then restored, so the snap is near-immediate
	/// without changing later drags.
	/// </summary>
	public IEnumerator WaitThenCenter(Transform centered, bool instant = true)
	{
		if (centered != null)
		{
			yield return new WaitForSeconds(0.06f);
			float origspring = CenterChild.springStrength;

			if (instant)
				CenterChild.springStrength = 1000f;

			CenterChild.CenterOn(centered);
			CenterChild.springStrength = origspring;
		}
	}

	private void OnCenter(GameObject centeredObject)
	{
		if (centeredObject == null)
		{
			return;
		}

		BattleSelectItem tierItem = centeredObject.GetComponent<BattleSelectItem>();

		if (tierItem == null || tierItem.Tier == null)
		{
			return;
		}

		// Remembering the centered tier lets the next load of this scene open on it.
		PrevTier = tierItem.Tier.ItemId;

	}

	private void OnDoubleLoad()
	{
		// The quit confirmation is offered only when no popup is already up.
		if (!PopupManager.IsAwake)
		{
			PopupManager.SpawnArceeMessageConfirm(Localization.Get("quitCaps") + "?",
				"quitConfirmation", new KeyValuePair<String, Callback>("quitCaps", () => { Application.Quit(); }),
				new KeyValuePair<String, Callback>("cancelCaps", null));
		}

	}

	/// <summary>
	/// Zero-star shooters are dropped, and the rest are sorted by ascending Stars. With threads at
	/// 1, only the first one not yet initialized starts loading per call. For example, stars [0, 5,
	/// 2] become [2, 5], and the 2-star shooter is fetched first if needed.
	/// </summary>
	void DownloadShooter()
	{
		//Download all but the default
		List<ShooterData> sorted = new List<ShooterData>(ShooterData.Shooters);
		sorted.RemoveAll(shooter => shooter.Stars == 0);

		//Next sort the shooters by difficulty of getting them
		sorted.Sort((a, b) => a.Stars.CompareTo(b.Stars));

		int threads = 1;

		foreach (ShooterData data in sorted)
		{
			if (!data.FullyInitialized)
			{
				data.ConfirmAssets(null);

				if (--threads <= 0)
					break;
			}
		}
	}


	#endregion


	#region Navigation
	public static void GoToLobby()
	{
		LevelTransitionManager.Instance.LoadScene("Lobby", true, false, null, false);
	}

	public void GoToShop()
	{
		LevelTransitionManager.Instance.LoadSceneNoFade("Buy", true);
	}

	public void GoToProfile()
	{
		LevelTransitionManager.Instance.LoadSceneNoFade("Profile", true);
	}

	public void GoToInventory()
	{
		LevelTransitionManager.Instance.LoadSceneNoFade("InventoryNew", true, false, null, null, false);
	}
	#endregion

	public void OnDebugPanelPressed()
	{
		if (this.DebugMenu != null)
		{
			this.DebugMenu.SetActive(true);
			this.DebugMenu.GetComponent<UITweener>().PlayForward();
		}
	}

	public void ToggleDebugButton()
	{
		if (DebugButton != null && this.DebugMenu != null)
		{
			// Toggles only when both objects exist, using activeInHierarchy, so a button hidden by
			// a parent counts as off.
			DebugButton.SetActive(!DebugButton.activeInHierarchy);
		}
	}

	#region Tutorial
	/// <summary>
	/// Tutorial step 0 reduces the screen to a single playable tier. Non-home entries are destroyed
	/// but stay in the list, and entry 0 (first in tier order) loses dragging and has its play
	/// click replaced with CompleteStep. A grey backdrop at depth 99 goes under the topmost camera
	/// for its layer, and the gear panel, header buttons, quests, shop and collection are disabled
	/// or dimmed. The play button is also disabled when no shooter is equipped.
	/// </summary>
	protected override void OnStartTutorial(uint step)
	{
		switch (step)
		{

		case 0:
		{
			if (m_BattleTierEntries.Count == 0)
			{
				Debug.LogError("m_BattleTierEntries does not contain any elements! Aborting Tutorial step 0");
				return;
			}

			m_HasStep = true;

			CompleteStep();

			AnalyticsManager.LogEvent("TUTORIAL.GACHA_ENTER", new Dictionary<string,object> { { "step", CurrentStep }});

			// destroy all but the home tier
			m_BattleTierEntries.ForEach(entry =>
			{
				if (entry.Tier.ItemId != "home")
					Destroy(entry.gameObject);
			});

			BattleSelectItem level11Entry = m_BattleTierEntries[0];

			(level11Entry.GetCachedComponent<UIDragScrollView>()).enabled = false;

			EventDelegate.Set(level11Entry.PlayButton.onClick, new EventDelegate.Callback(CompleteStep));

			SettingsDropdown gear = FindObjectOfType<SettingsDropdown>();
			(gear.GetComponentInParents<UIPanel>()).enabled = false;
			// grey background
			UIWidget background = Instantiate(Resources.Load<UIWidget>("Prefabs/GUI/GreyBack")) as UIWidget;

			UICamera mainCamera = CTools.FindTopmostCameraForLayer(background.cachedGameObject.layer);

			background.cachedTransform.parent = mainCamera.transform;
			background.cachedTransform.localPosition = Vector3.zero;
			background.depth = 99;

			QuestsPanel.alpha = 0.5f;

			// extra steps if the player doesn't have a shooter yet
			if (User.Me.EquippedShooter == null)
			{
				m_BattleTierEntries[0].PlayButton.enabled = false;

			}

			CHeaderBar headerBar = FindObjectOfType<CHeaderBar>();

			if (headerBar != null)
				headerBar.EnableDisableButtons(false, true);

			ShopButton.alpha = 0.5f;
			ShopButton.GetComponent<BoxCollider>().enabled = false;

			CollectionButton.alpha = 0.5f;
			CollectionButton.GetComponent<BoxCollider>().enabled = false;
		}
		break;
		}
	}

	protected override void OnStepCompleted(uint step)
	{

	}

	#endregion Tutorial
}
