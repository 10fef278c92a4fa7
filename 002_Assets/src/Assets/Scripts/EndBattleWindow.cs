/*
 * Shows the post-battle result screen and runs its buttons. Start waits for a player-info refresh,
 * then takes a one-shot EndBattleInit from DataStore and hands it to Initialize. Initialize picks
 * the win or lose layout, loads the shooter model into a render texture, and chooses the repair or
 * inventory widgets. It also starts PrizeDisplay, which reveals the reward lines, awaits
 * DarbleXPCounter's count-up and ends in ProcessLevelUp, which reveals the OK buttons. Skip sets
 * m_Skip, which collapses the remaining waits in those coroutines, and m_PlayingDarbleSFX lets
 * Update loop the gain sound while the counter runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class EndBattleWindow : MonoBehaviour
{
	/// <summary>
	/// Everything the window needs about the finished battle, stored in DataStore under
	/// "endBattleInit" and read once in Start. LocalPlayer indexes both PlayerImages and KnockOuts,
	/// and Reason is compared against "knockoutWin" and "knockoutLose".
	/// </summary>
	public struct EndBattleInit
	{
		public ShooterData Shooter;

		public ShooterInstance EquippedInstance;

		public ShooterData OppShooter;

		public int Exp;

		public int Cyvavel;

		public bool Won;

		public string Reason;

		public bool Stealing;

		public Texture[] PlayerImages;

		public int LocalPlayer;

		public int[] KnockOuts;

		public SkillShotData.SkillShot[] ScoredSkillShots;

		public EndBattleInit(ShooterData shooter, ShooterInstance equippedInstance, ShooterData oppShooter, int exp, int cyvavel, bool won, string reason, bool stealing, Texture[] playerImages, int localPlayer, int[] knockouts, SkillShotData.SkillShot[] scoredSkillShots)
		{
			this.Shooter = shooter;
			this.EquippedInstance = equippedInstance;
			this.OppShooter = oppShooter;
			this.Exp = exp;
			this.Cyvavel = cyvavel;
			this.Won = won;
			this.Reason = reason;
			this.Stealing = stealing;
			this.PlayerImages = playerImages;
			this.LocalPlayer = localPlayer;
			this.KnockOuts = knockouts;
			this.ScoredSkillShots = scoredSkillShots;
		}
	}

	/// <summary>
	/// Gap in seconds between repeats of the darble gain sound in Update, which gives 16 plays per
	/// second.
	/// </summary>
	public const float PLAY_SFX_TIMER = 0.0625f;

	public Transform ModelRoot;

	public Camera ModelCamera;

	public UITexture ModelRenderer;

	/// <summary>
	/// Local scale given to the loaded shooter model once it is parented under ModelRoot.
	/// </summary>
	public Vector3 ModelScale = new Vector3(1f, 1f, 1f);

	public GameObject WinContainer;

	public GameObject LoseContainer;

	public GameObject NormalWinScore;

	public GameObject KnockWinScore;

	public GameObject ShooterWonImage;

	public GameObject LostStatusLabel;

	public GameObject ShooterWonLabel;

	public GameObject ShooterLostImage;

	public UILabel NormalCyvavelLabel;

	public UILabel KnockCyvavelLabel;

	public GameObject fbShareBut;

	public TweenAlpha fbShareAlpha;

	public GameObject ShooterWonShine;

	public GameObject ShooterWonGleam;

	public GameObject ShooterLostPoof;

	public TweenAlpha ShooterWonPulse;

	public Sprite lostImprint;

	public TweenAlpha WinOkButton;

	public TweenAlpha LoseOkButton;

	public GameObject WinPremiumPresent;

	public GameObject LosePremiumPresent;

	public UI2DSprite WinPlanetTitle;

	public UI2DSprite WinPlanetTitleSecondary;

	public GameObject WinTitle;

	public GameObject WinSecondaryTitle;

	public UI2DSprite LosePlanetTitle;

	public UI2DSprite LosePlanetTitleSecondary;

	public GameObject LoseTitle;

	public GameObject LoseSecondaryTitle;

	public GameObject VictoryVFX;

	public GameObject VictorySecondaryVFX;

	[Space(10f)]
	public GameObject DarbleSprite;

	public GameObject CubeSprite;

	[Space(10f)]
	public int FontChangeVictory = 30;

	public int FontChangeLose = 30;

	[Space(10f)]
	public GameObject ShareButton;

	[Header("Prize Area")]
	public GameObject PrizeContainer;

	public GameObject PrizeLine;

	public GameObject TotalLine;

	public GameObject XPLine;

	public GameObject[] BonusLines;

	public GameObject InventoryPanel;

	public ShooterPortrait ButtonPortrait;

	public ShooterPortrait CooldownButtonPortrait;

	public ShooterPortrait RepairButtonPortrait;

	public UILabel RepairLabel;

	public UILabel RepairCountdownLabel;

	public ShooterPortrait StandaloneRepairButtonPortrait;

	public UILabel StandaloneRepairLabel;

	public UILabel StandaloneRepairCountdownLabel;

	public GameObject InventoryWidget;

	public GameObject CooldownInventoryWidget;

	private EndBattleInit InitData;

	private OpenShooterController m_ShooterModel;

	private ShooterData m_Shooter;

	/// <summary>
	/// Copies of the InitData fields taken in Initialize, so later callbacks and coroutines read
	/// them from here.
	/// </summary>
	private int m_Exp = 0;

	private int m_Cyvavel = 0;

	private bool m_HasShared = false;

	private string m_Reason = string.Empty;

	private bool m_Won = false;

	private string m_ShareText = string.Empty;

	/// <summary>
	/// While true, Update keeps replaying the gain sound; DarbleXPCounter clears it when done, and
	/// the buttons and OnDestroy also clear it.
	/// </summary>
	private bool m_PlayingDarbleSFX = false;

	private float m_PrevPlaySFX = 0f;

	/// <summary>
	/// Set by Skip; each later wait in PrizeDisplay becomes zero and DarbleXPCounter stops yielding
	/// between label updates.
	/// </summary>
	private bool m_Skip = false;

	/// <summary>
	/// Moment the app lost focus, used in OnApplicationFocus to take the time spent away off
	/// m_TimeRemaining.
	/// </summary>
	private DateTime m_SleepTime;

	private TimeSpan m_TimeRemaining;

	private bool m_Recording = false;

	private void Start()
	{
		// The init data is read only after the player info refresh succeeds, and it is removed
		// right away so a later window cannot pick up the same battle.
		User.GetPlayerInfo(delegate
		{
			InitData = DataStore.Get<EndBattleInit>("endBattleInit");
			DataStore.Remove("endBattleInit");
			Initialize();
		}, null);
	}

	private void Update()
	{
		// Time.time is compared with the next allowed play time, so the sound repeats every
		// PLAY_SFX_TIMER seconds and not once per frame.
		if (m_PlayingDarbleSFX && Time.time >= m_PrevPlaySFX)
		{
			SoundManager.PlaySound(SoundManager.Sound.DarbleGain, 0.7f, true);
			m_PrevPlaySFX = Time.time + PLAY_SFX_TIMER;
		}
	}

	public void Skip()
	{
		m_Skip = true;
	}

	private string GetLanguage(Constants.SUPPORTEDLANG lang)
	{
		return Constants.SUPPORTED_LANGUAGES[lang];
	}

	private void Initialize()
	{
		m_Recording = false;
		// English shows the primary titles; all other languages swap to the secondary titles, and
		// some of those also get smaller fonts.
		if (Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH])
		{
			WinTitle.SetActive(true);
			WinSecondaryTitle.SetActive(false);
			LoseTitle.SetActive(true);
			LoseSecondaryTitle.SetActive(false);
		}
		else
		{
			WinTitle.SetActive(false);
			WinSecondaryTitle.SetActive(true);
			LoseTitle.SetActive(false);
			LoseSecondaryTitle.SetActive(true);
			if (Localization.language == GetLanguage(Constants.SUPPORTEDLANG.SPANISH) || Localization.language == GetLanguage(Constants.SUPPORTEDLANG.FRENCH) || Localization.language == GetLanguage(Constants.SUPPORTEDLANG.GERMAN) || Localization.language == GetLanguage(Constants.SUPPORTEDLANG.ITALIAN) || Localization.language == GetLanguage(Constants.SUPPORTEDLANG.TURKISH) || Localization.language == GetLanguage(Constants.SUPPORTEDLANG.RUSSIAN))
			{
				WinSecondaryTitle.GetComponent<UILabel>().fontSize -= FontChangeVictory;
				LoseSecondaryTitle.GetComponent<UILabel>().fontSize -= FontChangeLose;
			}
		}
		// The Facebook share button appears only after a win, and only when the device supports
		// Facebook and the user is logged in.
		if (UserPreferences.FBCapable && FacebookManager.IsLoggedIn && InitData.Won && fbShareBut != null)
		{
			fbShareBut.SetActive(true);
		}
		// The back button acts like Play Again; OnDestroy removes this handler.
		CGlobals.backButtonPressedEvent += OnPlayAgainPressed;
		Debug.Log("EndTurnWindow.Initialize() ->\n\tshooter = " + ((InitData.Shooter != null) ? InitData.Shooter.ItemId : "N/A") + "\n\texp = " + InitData.Exp + "\n\tcyvavel = " + InitData.Cyvavel + "\n\twon = " + InitData.Won + "\n\treason = " + InitData.Reason);
		m_Shooter = InitData.Shooter;
		m_Exp = InitData.Exp;
		m_Cyvavel = InitData.Cyvavel;
		m_Reason = InitData.Reason;
		m_Won = InitData.Won;
		// The placeholder in the localized share text is replaced with the battle's darble prize.
		m_ShareText = Localization.Get("shareDarbleWin").Replace("[DARBLE]", m_Cyvavel.ToString());
		if (NormalCyvavelLabel != null)
		{
			NormalCyvavelLabel.text = "0";
		}
		if (KnockCyvavelLabel != null)
		{
			KnockCyvavelLabel.text = "0";
		}
		StartPopup();
		// Counts losses in a row: a win resets it to 0 and a loss adds 1. OnSelectPressed offers
		// the shop once it reaches 3.
		PlayerPrefs.SetInt("loseCount", (!InitData.Won) ? (PlayerPrefs.GetInt("loseCount", 0) + 1) : 0);
		// Repairs stay a candidate only after a loss that did not lose the shooter; later, an
		// expired cooldown also turns them off.
		bool showRepairs = true;
		TierData tier = TierData.GetLevelFromID(DataStore.Get("tier", string.Empty));
		ulong now = DateTimeExtensions.uTimeStamp();
		// now and readyAt are compared below; while now is below readyAt the shooter is still
		// repairing, and the gap becomes the countdown length.
		ulong readyAt = User.Me.ReadyAtForShooter(m_Shooter.ItemId);
		if (InitData.Won)
		{
			showRepairs = false;
			Debug.Log(tier?.ItemId ?? "null");
			// A tier whose rewards include the premium type shows the cube icon instead of the
			// darble icon.
			if (tier != null && tier.Reward.ContainsKey(RewardType.premium))
			{
				DarbleSprite.SetActive(false);
				CubeSprite.SetActive(true);
			}
			TweenAlpha winTween = null;
			if (WinContainer != null)
			{
				WinContainer.SetActive(true);
				winTween = WinContainer.GetComponent<TweenAlpha>();
				if (winTween != null)
				{
					winTween.duration = 0.3f;
					winTween.PlayForward();
					// The victory effects start one second after the fade begins, through
					// WaitThenPlayVictoryVFX.
					StartCoroutine(WaitThenPlayVictoryVFX());
				}
				if (tier != null)
				AssetCacheManager.DownloadAndCacheImage(tier.TitleImgURL, delegate(Texture2D tex)
				{
					if (tex != null)
					{
						WinPlanetTitle.sprite2D = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2((float)tex.width / 2f, (float)tex.height / 2f));
						WinPlanetTitleSecondary.sprite2D = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2((float)tex.width / 2f, (float)tex.height / 2f));
					}
					else
					{
						Debug.LogError("Texture from " + tier.TitleImgURL + " is null!");
					}
				});
			}
			// Stealing knockout win: a premium opponent shooter shows the present; otherwise the
			// won-shooter sequence runs after the win fade, or right away if there is no tween.
			if (InitData.Stealing && InitData.Reason == "knockoutWin")
			{
				if (InitData.OppShooter.Premium)
				{
					if (KnockWinScore != null)
					{
						KnockWinScore.SetActive(true);
					}
					if (WinPremiumPresent != null)
					{
						WinPremiumPresent.SetActive(true);
					}
					if (NormalWinScore != null)
					{
						NormalWinScore.SetActive(false);
					}
				}
				else
				{
					if (KnockWinScore != null)
					{
						KnockWinScore.SetActive(true);
					}
					if (NormalWinScore != null)
					{
						NormalWinScore.SetActive(false);
					}
					if (winTween != null)
					{
						winTween.AddOnFinished(delegate
						{
							StartCoroutine(WaitToShowShooterAnim(wonShooter: true));
						});
					}
					else
					{
						StartCoroutine(WaitToShowShooterAnim(wonShooter: true));
					}
				}
			}
			else
			{
				if (KnockWinScore != null)
				{
					KnockWinScore.SetActive(false);
				}
				if (NormalWinScore != null)
				{
					NormalWinScore.SetActive(true);
				}
			}
			// The prize sequence and the victory sound start only once the model has loaded, and
			// nothing starts if the model comes back null.
			ShooterLoader.LoadShooterAsync(m_Shooter, delegate(GameObject model)
			{
				if (model != null)
				{
					m_ShooterModel = model.GetComponent<OpenShooterController>();
					SoundManager.StopMusic();
					SoundManager.PlaySound(SoundManager.Sound.Victory, 1f, false);
					StartCoroutine(PrizeDisplay(2f));
					if (m_ShooterModel != null)
					{
						m_ShooterModel.PlayVictory(null);
					}
					if (m_Shooter.IsFace)
					{
						// Face shooters get the local player's picture as their texture.
						ShooterLoader.ApplySpecialTexture(model, InitData.PlayerImages[InitData.LocalPlayer]);
					}
					Transform modelTransform = model.transform;
					// The model is moved to ModelRoot's layer so that ModelCamera, which renders
					// into ModelRenderer, can see it.
					NGUITools.SetLayer(model, ModelRoot.gameObject.layer);
					modelTransform.parent = ModelRoot;
					modelTransform.localScale = ModelScale;
					if (m_ShooterModel != null)
					{
						ShooterStagingInfo stagingInfo = m_ShooterModel.GetComponent<ShooterStagingInfo>();
						if (stagingInfo != null)
						{
							modelTransform.localPosition = stagingInfo.PopupOffset;
						}
					}
					modelTransform.localRotation = Quaternion.identity;
					// The render texture is created at screen size only the first time and reused
					// after that.
					if (ModelCamera.targetTexture == null)
					{
						ModelCamera.targetTexture = new RenderTexture(Screen.width, Screen.height, 4);
					}
					ModelRenderer.mainTexture = ModelCamera.targetTexture;
				}
			}, (!InitData.Won) ? "Idle" : "Victory", 0.5f);
		}
		else
		{
			SoundManager.StopMusic();
			SoundManager.PlaySound(SoundManager.Sound.Defeat, 1f, false);
			// On a loss the prize sequence starts after 1 second, not the 2 seconds used after a
			// win.
			StartCoroutine(PrizeDisplay(1f));
			LoseContainer.SetActive(true);
			TweenAlpha loseTween = LoseContainer.GetComponent<TweenAlpha>();
			loseTween.duration = 0.3f;
			loseTween.PlayForward();
			if (tier != null)
			AssetCacheManager.DownloadAndCacheImage(tier.TitleImgURL, delegate(Texture2D tex)
			{
				if (tex != null)
				{
					LosePlanetTitle.sprite2D = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2((float)tex.width / 2f, (float)tex.height / 2f));
					LosePlanetTitleSecondary.sprite2D = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2((float)tex.width / 2f, (float)tex.height / 2f));
				}
				else
				{
					Debug.LogError("Texture from " + tier.TitleImgURL + " is null!");
				}
			});
			string itemId = InitData.Shooter.ItemId;
			ShooterData lostShooter = ShooterData.GetShooterFromID(itemId);
			if (lostShooter != null)
			{
				lostShooter.GetClosedSprite(delegate(Sprite sprite)
				{
					if (sprite != null && ShooterLostImage != null)
					{
						ShooterLostImage.SetActive(true);
						UI2DSprite lostSprite = ShooterLostImage.GetComponent<UI2DSprite>();
						if (lostSprite != null)
						{
							lostSprite.sprite2D = sprite;
						}
					}
				});
			}
			// Stealing knockout loss: a premium shooter shows the present; otherwise repairs are
			// hidden and, after the lose fade, the shooter poofs and the lost label fades in over
			// 2 seconds.
			if (InitData.Stealing && InitData.Reason == "knockoutLose")
			{
				if (InitData.Shooter.Premium)
				{
					LosePremiumPresent.SetActive(true);
				}
				else
				{
					showRepairs = false;
					loseTween.SetOnFinished(delegate
					{
						StartCoroutine(WaitToPoofShooter());
						LostStatusLabel.GetComponent<UILabel>().text = Localization.Get("shooterLost");
						LostStatusLabel.SetActive(true);
						TweenAlpha lostTween = LostStatusLabel.GetComponent<TweenAlpha>();
						lostTween.duration = 2f;
						lostTween.PlayForward();
					});
				}
			}
			else if (now < readyAt)
			{
				LostStatusLabel.GetComponent<UILabel>().text = Localization.Get("shooterRepairing").Replace("[SHOOTER]", m_Shooter.Name.ToUpper());
				LostStatusLabel.SetActive(true);
				TweenAlpha repairingTween = LostStatusLabel.GetComponent<TweenAlpha>();
				repairingTween.duration = 2f;
				repairingTween.PlayForward();
			}
		}
		if (showRepairs)
		{
			// When every shooter is on cooldown, only the standalone repair button is shown.
			// Otherwise the repair portrait is shown next to the equipped shooter's portrait in
			// the cooldown widget.
			if (now < readyAt)
			{
				if (User.Me.AllShootersOnCooldown())
				{
					StandaloneRepairButtonPortrait.Initialize(m_Shooter.ItemId);
					StartCoroutine(RepairCountdown(readyAt - now));
					StandaloneRepairButtonPortrait.transform.parent.gameObject.SetActive(true);
				}
				else
				{
					RepairButtonPortrait.Initialize(m_Shooter.ItemId);
					StartCoroutine(RepairCountdown(readyAt - now));
					CooldownButtonPortrait.Initialize(User.Me.EquippedShooter.ShooterID);
					CooldownInventoryWidget.SetActive(true);
				}
			}
			else
			{
				// The cooldown has already ended, so the plain inventory button may take over
				// below.
				showRepairs = false;
			}
		}
		// The inventory widget is offered only when repairs are hidden and the player owns more
		// than one shooter.
		if (!showRepairs && User.Me.TotalShooterCount() > 1)
		{
			ButtonPortrait.Initialize(m_Shooter.ItemId);
			InventoryWidget.SetActive(true);
		}
	}

	private IEnumerator WaitThenPlayVictoryVFX()
	{
		yield return new WaitForSeconds(1f);
		VictoryVFX.SetActive(true);
		VictorySecondaryVFX.SetActive(true);
	}

	/// <summary>
	/// milliseconds is the time left until the shooter is ready. The label shows the Minutes and
	/// Seconds parts of the remaining time, and m_TimeRemaining is shared with OnApplicationFocus.
	/// </summary>
	private IEnumerator RepairCountdown(ulong milliseconds)
	{
		m_TimeRemaining = TimeSpan.FromMilliseconds(milliseconds);
		// Loop trace for 5000 ms: it shows 00:04, 00:03, 00:02 and 00:01 one second apart, then
		// stops at 1.0 seconds because the test is strict, and ends on 00:00.
		while (m_TimeRemaining.TotalSeconds > 1.0)
		{
			m_TimeRemaining = m_TimeRemaining.Subtract(TimeSpan.FromSeconds(1.0));
			RepairCountdownLabel.text = $"{m_TimeRemaining.Minutes:D2}:{m_TimeRemaining.Seconds:D2}";
			StandaloneRepairCountdownLabel.text = RepairCountdownLabel.text;
			yield return new WaitForSeconds(1f);
		}
		RepairCountdownLabel.text = "00:00";
		StandaloneRepairCountdownLabel.text = RepairCountdownLabel.text;
	}

	private void OnApplicationFocus(bool focused)
	{
		// When focus returns, the time spent away comes off the remaining countdown so the timer
		// catches up with real time.
		if (focused)
		{
			m_TimeRemaining -= DateTime.UtcNow - m_SleepTime;
		}
		else
		{
			m_SleepTime = DateTime.UtcNow;
		}
	}

	public void EquipPressed()
	{
		// Both portraits show whichever shooter is currently chosen in the inventory popup.
		ShooterData currentShooter = InventoryPanel.GetComponentInChildren<InventoryPopup>().CurrentShooter;
		ButtonPortrait.Initialize(currentShooter.ItemId);
		CooldownButtonPortrait.Initialize(currentShooter.ItemId);
	}

	private void StartPopup()
	{
		// The playfield is touched only when an instance exists.
		if (CPlayField.Instance)
		{
			CPlayField.Instance.HandleOnOrthify(false, false, false);
		}
	}

	private void StartShooterWonSequence()
	{
		ShooterWonLabel.SetActive(true);
		TweenAlpha labelTween = ShooterWonLabel.GetComponent<TweenAlpha>();
		labelTween.duration = 1.5f;
		labelTween.PlayForward();
		ShooterWonShine.SetActive(true);
		// The opponent's image fades in only after its sprite arrives non-null; collection
		// progress is checked at the same moment.
		InitData.OppShooter.GetClosedSprite(delegate(Sprite sprite)
		{
			if (sprite != null && ShooterWonImage != null)
			{
				ShooterWonImage.SetActive(true);
				UI2DSprite wonSprite = ShooterWonImage.GetComponent<UI2DSprite>();
				if (wonSprite != null)
				{
					wonSprite.sprite2D = sprite;
				}
				ShooterWonImage.GetComponent<TweenAlpha>().PlayForward();
				User.Me.CheckCollectionProgress();
			}
		});
	}

	private IEnumerator DarbleXPCounter()
	{
		// The total matches what PrizeDisplay lists: the battle prize, plus LIVES_BONUS when the
		// local player won with zero knockouts against them, plus each scored skill shot's reward.
		int totalCyvavel = m_Cyvavel;
		if (m_Won && InitData.KnockOuts[InitData.LocalPlayer] == 0)
		{
			totalCyvavel += (int)SkillShotData.LIVES_BONUS;
		}
		foreach (SkillShotData.SkillShot skillShot in InitData.ScoredSkillShots)
		{
			totalCyvavel += (int)skillShot.DarblesRewarded;
		}
		// With no darbles and no XP the labels keep the "0" and "+0 XP" that PrizeDisplay set, and
		// no sound plays.
		if (totalCyvavel > 0 || m_Exp > 0)
		{
			m_PlayingDarbleSFX = true;
			// About 2 seconds worth of frames at the current smoothed frame time. The larger
			// target divided by that count gives how many increments pass between label updates.
			int frames = Mathf.RoundToInt(2f / Time.smoothDeltaTime);
			// Example: a total of 600 at 60 fps gives 120 frames and an interval of 5. The first
			// update comes after 6 increments, the rest every 5, so the count takes about 2
			// seconds. Totals below the frame count give 0, which means one step per frame.
			int updateInterval = ((totalCyvavel > m_Exp) ? (totalCyvavel / frames) : (m_Exp / frames));
			int darbleCount = 0;
			int xpCount = 0;
			int updateCounter = 0;
			UILabel darbleLabel = TotalLine.transform.FindChild("Reward").GetComponent<UILabel>();
			UILabel xpLabel = XPLine.GetComponent<UILabel>();
			// Both counts climb by one per pass until each reaches its own target, so the smaller
			// one finishes first and then waits.
			do
			{
				if (darbleCount != totalCyvavel)
				{
					darbleCount++;
				}
				if (xpCount != m_Exp)
				{
					xpCount++;
				}
				if (updateCounter >= updateInterval)
				{
					updateCounter = 0;
					darbleLabel.text = darbleCount.ToString();
					xpLabel.text = "+" + xpCount + " XP";
					// When skipping, no frame is awaited, so the whole count finishes within the
					// current frame.
					if (!m_Skip)
					{
						yield return new WaitForEndOfFrame();
					}
				}
				updateCounter++;
			}
			while (darbleCount != totalCyvavel || xpCount != m_Exp);
			// The final values are written explicitly because the last step may fall between two
			// interval updates.
			darbleLabel.text = totalCyvavel.ToString();
			xpLabel.text = "+" + m_Exp + " XP";
			m_PlayingDarbleSFX = false;
		}
	}

	private IEnumerator WaitToShowShooterAnim(bool wonShooter)
	{
		yield return new WaitForSeconds(1f);
		if (wonShooter)
		{
			StartShooterWonSequence();
		}
	}

	private IEnumerator WaitToPoofShooter()
	{
		yield return new WaitForSeconds(1f);
		ShooterLostPoof.SetActive(true);
		ShooterLostImage.GetComponent<UI2DSprite>().sprite2D = lostImprint;
		SoundManager.PlaySound(SoundManager.Sound.ShooterLoss, 1f, false);
	}

	/// <summary>
	/// The OK buttons appear only after any level-up display closes, and after the cube bonus popup
	/// when the cube reward is above zero.
	/// </summary>
	private void ProcessLevelUp()
	{
		if (User.Me.mLeveledUp)
		{
			string buttonText = Localization.Get("levelRewardBody").Replace("[CUBES]", User.Me.LevelCubeReward.ToString()).Replace("[LEVEL]", User.Me.Level.ToString());
			User.Me.ShowLevelUp(delegate
			{
				if (User.Me.LevelCubeReward > 0)
				{
					PopupManager.SpawnBonusPopup(Localization.Get("levelRewardHeader"), buttonText, Convert.ToUInt32(User.Me.LevelCubeReward), new KeyValuePair<string, Callback>(Localization.Get("okay"), delegate
					{
						WinOkButton.PlayForward();
						LoseOkButton.PlayForward();
						if (!m_ShareText.Contains("[DARBLE]"))
						{
							fbShareAlpha.PlayForward();
						}
						if (ShareButton != null)
						{
							// The share button follows m_Recording, which Initialize sets to
							// false.
							ShareButton.SetActive(m_Recording);
						}
					}), null, true, false);
				}
				else
				{
					Debug.Log("Suppressing bonus popup: 0 Reward");
					WinOkButton.PlayForward();
					LoseOkButton.PlayForward();
					if (!m_ShareText.Contains("[DARBLE]"))
					{
						fbShareAlpha.PlayForward();
					}
					if (ShareButton != null)
					{
						ShareButton.SetActive(m_Recording);
					}
				}
			});
			return;
		}
		WinOkButton.PlayForward();
		LoseOkButton.PlayForward();
		if (!m_ShareText.Contains("[DARBLE]"))
		{
			fbShareAlpha.PlayForward();
		}
		if (ShareButton != null)
		{
			ShareButton.SetActive(m_Recording);
		}
	}

	private IEnumerator PrizeDisplay(float delay = 0f)
	{
		// Scored skill shots with a non-zero reward are folded into one line per ItemID. counts
		// holds how many times each ID was scored, and foldedList holds a new entry built from the
		// first one seen.
		Dictionary<string, uint> counts = new Dictionary<string, uint>();
		List<SkillShotData.SkillShot> foldedList = new List<SkillShotData.SkillShot>();
		foreach (SkillShotData.SkillShot scored in InitData.ScoredSkillShots)
		{
			if (scored.DarblesRewarded != 0)
			{
				if (!counts.ContainsKey(scored.ItemID))
				{
					counts[scored.ItemID] = 0u;
				}
				counts[scored.ItemID]++;
				bool found = false;
				foreach (SkillShotData.SkillShot folded in foldedList)
				{
					if (folded.ItemID == scored.ItemID)
					{
						found = true;
						break;
					}
				}
				if (!found)
				{
					foldedList.Add(new SkillShotData.SkillShot(scored));
				}
			}
		}
		foreach (SkillShotData.SkillShot skillShot in foldedList)
		{
			// Repeated shots get a count suffix and a multiplied reward: an ID scored 3 times at
			// 10 darbles reads "Name x3" with 30.
			if (counts[skillShot.ItemID] > 1)
			{
				SkillShotData.SkillShot renamed = skillShot;
				renamed.DisplayName = renamed.DisplayName + " x" + counts[skillShot.ItemID];
				skillShot.DarblesRewarded *= counts[skillShot.ItemID];
			}
		}
		// The lives bonus line goes first, under the same rule as in DarbleXPCounter.
		if (m_Won && InitData.KnockOuts[InitData.LocalPlayer] == 0)
		{
			SkillShotData.SkillShot item = new SkillShotData.SkillShot();
			item.DisplayName = Localization.Get("liveBonus");
			item.DarblesRewarded = SkillShotData.LIVES_BONUS;
			foldedList.Insert(0, item);
		}
		int lines = 0;
		// At most 8 bonus lines are shown, since the lines come from BonusLines; the container
		// grows 195 units per line.
		int maxLines = ((foldedList.Count > 8) ? 8 : foldedList.Count);
		for (int i = 0; i < maxLines; i++)
		{
			lines++;
		}
		yield return new WaitForSeconds(m_Skip ? 0f : delay);
		UIWidget widget = PrizeContainer.GetComponent<UIWidget>();
		widget.SetDimensions(widget.width, widget.height + lines * 195);
		PrizeContainer.SetActive(true);
		// The repair labels are re-localized now, and the newline swap below waits a frame for
		// that text to take effect.
		RepairLabel.GetComponent<UILocalize>().OnLocalize();
		StandaloneRepairLabel.GetComponent<UILocalize>().OnLocalize();
		yield return new WaitForEndOfFrame();
		// In the languages not listed here, each space in the repair labels becomes a line break,
		// putting one word on each line.
		if (Localization.language != GetLanguage(Constants.SUPPORTEDLANG.CHINESE) && Localization.language != GetLanguage(Constants.SUPPORTEDLANG.CHINESETAIWAN) && Localization.language != GetLanguage(Constants.SUPPORTEDLANG.KOREAN) && Localization.language != GetLanguage(Constants.SUPPORTEDLANG.JAPANESE) && Localization.language != GetLanguage(Constants.SUPPORTEDLANG.TURKISH))
		{
			RepairLabel.text = RepairLabel.text.Replace(" ", "\n");
			StandaloneRepairLabel.text = StandaloneRepairLabel.text.Replace(" ", "\n");
		}
		yield return new WaitForSeconds(m_Skip ? 0f : 0.4f);
		PrizeLine.SetActive(true);
		yield return new WaitForEndOfFrame();
		TotalLine.SetActive(true);
		yield return new WaitForEndOfFrame();
		XPLine.SetActive(true);
		yield return new WaitForEndOfFrame();
		// The prize line shows the battle prize alone; the total and XP start at zero for
		// DarbleXPCounter to count up.
		PrizeLine.transform.FindChild("Reward").GetComponent<UILabel>().text = m_Cyvavel.ToString();
		TotalLine.transform.FindChild("Reward").GetComponent<UILabel>().text = "0";
		XPLine.GetComponent<UILabel>().text = "+0 XP";
		yield return new WaitForSeconds(m_Skip ? 0f : 0.4f);
		for (int j = 0; j < lines; j++)
		{
			BonusLines[j].SetActive(true);
			SkillShotData.SkillShot bonus = foldedList[j];
			BonusLines[j].transform.FindChild("Shot").GetComponent<UILabel>().text = bonus.DisplayName;
			BonusLines[j].transform.FindChild("Reward").GetComponent<UILabel>().text = bonus.DarblesRewarded.ToString();
			yield return new WaitForSeconds(m_Skip ? 0f : 0.4f);
		}
		// Skipping forces every child fade except those named "Pulse" to full opacity at once.
		if (m_Skip)
		{
			TweenAlpha[] tweens = GetComponentsInChildren<TweenAlpha>();
			foreach (TweenAlpha tween in tweens)
			{
				if (tween.name != "Pulse")
				{
					tween.duration = 0f;
					tween.value = 1f;
				}
			}
		}
		// Level-up and the OK buttons wait until the count-up coroutine has finished.
		yield return StartCoroutine(DarbleXPCounter());
		yield return new WaitForSeconds(m_Skip ? 0 : 1);
		ProcessLevelUp();
	}

	public void OnSharePressed()
	{
	}

	public void OnPlayAgainPressed()
	{
		m_PlayingDarbleSFX = false;
		SoundManager.PlaySound(SoundManager.Sound.ButtonClick, 1f, false);
		// Returns to the playfield's back scene only after the player info refreshes; on failure
		// an error popup sends the user to the lobby instead.
		User.GetPlayerInfo(delegate
		{
			Singleton<LevelTransitionManager>.Instance.PopScene(GroupManager.PlayfieldBackScene, true, true, true, true, null);
			SoundManager.PlayBaseMusic();
		}, delegate
		{
			PopupManager.SpawnError("unrecoverableError", delegate
			{
				User.GetPlayerInfo();
				LevelSelect.GoToLobby();
				SoundManager.PlayBaseMusic();
			}, 2f, "user == NULL");
		});
	}

	public void OnSelectPressed()
	{
		m_PlayingDarbleSFX = false;
		SoundManager.PlaySound(SoundManager.Sound.ButtonClick, 1f, false);
		Singleton<LevelTransitionManager>.Instance.PopScene(GroupManager.PlayfieldBackScene, true, true, false, false, delegate
		{
			// After a loss, with 3 or more losses in a row, the popped scene shows an upgrade
			// dialog with a button that opens the shooter shop.
			if (!m_Won && PlayerPrefs.GetInt("loseCount", 0) >= 3)
			{
				ShooterData.GetShooterFromID(ConfigData.LoginShooter).GetClosedSprite(delegate(Sprite sprite)
				{
					PopupManager.SpawnImageDialog(Localization.Get("needUpgradeTitle"), Localization.Get("needUpgradeBody"), sprite, new KeyValuePair<string, Callback>("goToShop", delegate
					{
						DataStore.Add("targetShop", "Shooters");
						Singleton<LevelTransitionManager>.Instance.LoadScene("Buy", true, false, null, false, true, true, false);
					}), null, true);
				});
			}
		});
	}

	public void OnFbShare()
	{
		if (UserPreferences.FBCapable)
		{
			// Only one successful share is allowed per window, and only once the placeholder no
			// longer appears in the share text.
			if (!m_HasShared && !m_ShareText.Contains("[DARBLE]"))
			{
				Debug.Log(">FB--->Requesting To Share");
				User.Me.GetInviteLink((string lnk) =>
				{
					if (string.IsNullOrEmpty(lnk))
					{
						Debug.LogError(">FB--->Unable to Share---->Share Failed");
						PopupManager.SpawnError("unableToShare", null, 2f, "lnk == NULL");
					}
					else
					{
						// Posting needs a non-empty invite link; m_HasShared is set only when the
						// post reports success.
						FacebookManager.Post(m_ShareText, lnk, new Callback<bool>((bool shared) =>
						{
							if (shared)
							{
								m_HasShared = true;
								PopupManager.SpawnDialog("facebookSharedHeader", "facebookShared", new KeyValuePair<string, Callback>("Okay", null), null, true, 0, 52);
							}
							else
							{
								Debug.LogError(">FB--->Unable to Share---->Share Failed");
								PopupManager.SpawnError("unableToShare", null, 2f, "granted == FALSE");
							}
						}));
					}
				});
			}
			else
			{
				PopupManager.SpawnDialog("shareError", "alreadyShared", new KeyValuePair<string, Callback>("okay", null), null, true, 0, 52);
			}
		}
		else
		{
			PopupManager.SpawnError("fbNotAvailable", null, 2f, "notCapable");
		}
	}

	public void OnInventoryPressed()
	{
		// The first press opens the panel; later presses replay the popup's fade tween.
		if (!InventoryPanel.activeSelf)
		{
			InventoryPanel.SetActive(true);
		}
		else
		{
			InventoryPanel.GetComponentInChildren<InventoryPopup>().GetCachedComponent<TweenAlpha>().PlayForward();
		}
	}

	public void OnRepairsPressed()
	{
		// Speed repairs are offered when a visible repair portrait still reports a cooldown;
		// otherwise the repairs-complete popup opens. Both paths equip the lowest-cooldown
		// instance of the shooter, then act like Play Again.
		if ((RepairButtonPortrait.gameObject.activeInHierarchy && RepairButtonPortrait.CheckCooldown()) || (StandaloneRepairButtonPortrait.gameObject.activeInHierarchy && StandaloneRepairButtonPortrait.CheckCooldown()))
		{
			PopupManager.SpawnSpeedRepairsPopup(m_Shooter, InitData.EquippedInstance, delegate
			{
				User.SetEquippedShooters(User.Me.LowestCooldownInstance(m_Shooter.ItemId), delegate
				{
					OnPlayAgainPressed();
				}
);
			});
		}
		else
		{
			PopupManager.SpawnRepairsCompletePopup(m_Shooter, delegate
			{
				User.SetEquippedShooters(User.Me.LowestCooldownInstance(m_Shooter.ItemId), delegate
				{
					OnPlayAgainPressed();
				}
);
			});
		}
	}

	public void OnDestroy()
	{
		// Unhooks the back-button handler added in Initialize, stops the gain sound loop and
		// releases its cached sound.
		CGlobals.backButtonPressedEvent -= OnPlayAgainPressed;
		m_PlayingDarbleSFX = false;
		SoundManager.RemoveCache(SoundManager.Sound.DarbleGain);
	}
}
