/*
 * Drives one shop entry for a random-shooter pack. Initialize takes a GachaData and fills the
 * labels. It requests the banner, pod and title textures through callbacks, switches the currency
 * icons and grays the entry out while it is locked. It also resolves the pack's shooter IDs into
 * Shooters. OnBuyPressed and OnInfoPressed both read Data, so Initialize must run first. Buying
 * checks the balance, offers a route to the shop when short, or sends a purchase request and on a
 * won shooter loads the Gacha scene.
 */
using UnityEngine;
using System.Collections.Generic;

public class BuyRandomShooter : CBaseComponent {
	public UILabel NameLabel;
	public UI2DSprite PodSprite;
	public GameObject CubeSprite;
	public GameObject DarbleSprite;
	public UILabel CostLabel;
	public UILabel PremiumLabel;
	public UILabel StarRangeLabel;
	public UI2DSprite PlanetTitle;
	public UILabel LockedLabel;

	/// <summary>
	/// Filled only by Initialize. IDs that GetShooterFromID can't resolve are skipped, so this can
	/// hold fewer entries than gacha.Shooters.
	/// </summary>
	[HideInInspector] public readonly List<ShooterData> Shooters = new List<ShooterData>();

	/// <summary>
	/// Set once in Initialize and null until then; both button handlers dereference it.
	/// </summary>
	public GachaData Data {
		get;
		private set;
	}

	public void Initialize(GachaData gacha) {
		// A null gacha destroys this entry's GameObject and returns before Data is assigned.
		if ( gacha == null ) {
			Destroy(gameObject);
			return;
		}

		Data = gacha;

		// Populate UI with data.
		if ( NameLabel != null ) {
			NameLabel.text = Localization.Get(Data.Subtitle).ToUpper();
			NameLabel.effectColor = gacha.NameOutlineColor;
			NameLabel.gradientTop = gacha.NameGradientStartColor;
			NameLabel.gradientBottom = gacha.NameGradientEndColor;
		}

		_gameobject.name = Data.Name;

		// Get textures from URL if we haven't before or get them from the cache.
		Data.GetBanner(delegate(Texture2D banner) {
			if ( banner == null ) {
				Debug.LogWarning("tex downloaded for bannerUrl is null!");
				return;
			}

			// Unity's overloaded equality reports a destroyed component as null, so a late banner
			// is dropped once this entry is gone.
			if ( this != null ) {
				// The banner goes on this object's own UI2DSprite, not on a serialized field.
				UI2DSprite sprite = GetCachedComponent<UI2DSprite>();
				if ( sprite != null ) {
					sprite.sprite2D = Sprite.Create(banner, new Rect(0, 0, banner.width, banner.height), new Vector2(banner.width/2f, banner.height/2f));
				}
			}
		});

		Data.GetPod(delegate(Texture2D pod) {
			if ( pod == null ) {
				Debug.LogWarning("tex downloaded for podUrl is null!");
				return;
			}

			if ( PodSprite != null ) {
				PodSprite.sprite2D = Sprite.Create(pod, new Rect(0, 0, pod.width, pod.height), new Vector2(pod.width/2f, pod.height/2f));
			}
		});

		Data.GetTitle(delegate(Texture2D title) {
			if ( title == null ) {
				Debug.LogError("tex downloaded for titleURL is null!");
				return;
			}

			if ( PlanetTitle != null ) {
				PlanetTitle.sprite2D = Sprite.Create(title, new Rect(0, 0, title.width, title.height), new Vector2(title.width/2f, title.height/2f));
			}
		});

		// Star ranges
		StarRangeLabel.text = Data.DisplayStars.ToString();

		// Cost
		if ( CostLabel != null ) {
			CostLabel.text = gacha.Cost.ToString();
		}

		// Premium?
		if ( gacha.Premium ) {
			// Premium packs hide the darble icon and show PremiumLabel; other packs hide the cube
			// icon instead.
			if ( DarbleSprite != null ) {
				DarbleSprite.SetActive(false);
			}
			PremiumLabel.cachedGameObject.SetActive(true);
		}
		else {
			if ( CubeSprite != null ) {
				CubeSprite.SetActive(false);
			}
		}

		// Locked?
		if ( !Data.IsUnlocked() ) {
			// Only the first key of UnlockPlanetStars names the planet in the locked message.
			List<string> planetKeys = Data.UnlockPlanetStars.Keys.ToList();
			string planetName = TierData.GetLevelFromID(planetKeys[0]).Name;

			Color32 grayedOut = new Color32(92, 92, 92, 255);
			// Gray other components out.
			UI2DSprite[] sprites = GetComponentsInChildren<UI2DSprite>(true);
			foreach ( UI2DSprite spr in sprites ) {
				spr.color = grayedOut;
			}

			UILabel[] labels = GetComponentsInChildren<UILabel>(true);
			foreach ( UILabel lbl in labels ) {
				lbl.color = grayedOut;
			}

			LockedLabel.cachedGameObject.SetActive(true);
			// The label loop above grayed LockedLabel too, so it is set back to white here.
			LockedLabel.color = Color.white;
			LockedLabel.text = Localization.Get("unlockTierBy").Replace("[PLANET]", planetName);
		}

		foreach ( string s in gacha.Shooters ) {
			ShooterData data = ShooterData.GetShooterFromID(s);
			if ( data != null ) {
				Shooters.Add(data);
			}
		}
	}

	public void OnBuyPressed() {
		// Can't buy locked shooters.
		if ( !Data.IsUnlocked() ) {
			return;
		}

		SoundManager.PlaySound(SoundManager.Sound.ButtonClick);

		// This string serves both as a localization key and as the "targetShop" value handed to
		// the Buy scene.
		string currency = "Cyvavel";
		if ( Data.Premium ) {
			currency = "Cubes";

			// No cubes to buy!
			if ( User.Me.PremiumCount < Data.Cost ) {
				// HEY BUY SOME CUBES!
				string title = Localization.Get("getMore");
				string body = Localization.Get("cantAfford");
				body = body.Replace("[ITEM]", Localization.Get("pod"));
				body = body.Replace("[COST]", Data.Cost.ToString());
				body = body.Replace("[CURRENCY]", Localization.Get(currency));
				body = body.Replace("[COMMA]", ",");
				body = body.Replace("[AMOUNT]", User.Me.PremiumCount.ToString());

				string button = Localization.Get("getMoreCurrency");
				button = button.Replace("[CURRENCY]", currency);

				PopupManager.SpawnDialog(
					title, body,
					new KeyValuePair<string, Callback>(
						button,
						delegate {
							// When the shop is already open it jumps straight to the cube tab.
							// Otherwise it records the target tab and loads the Buy scene.
							if ( CBuyMore.Instance ) {
								CBuyMore.Instance.ForceOpenCubes();
							}
							else {
								DataStore.Add("targetShop", currency);

								// Switch over to the Buy scene this way so it doesn't look awful.
								Singleton<LevelTransitionManager>.Instance.LoadScene("Buy", true, false, null, false, true, true, false);
							}
						}
					),
					null /* OnDismiss = do nothing */,
					true,
					200,
					52
				);

				return;
			}
		}
		else {
			// No cyvavel to buy!
			if ( User.Me.DarbleCount < Data.Cost ) {
				// HEY BUY SOME CYVAVEL
				string title = Localization.Get("getMore");
				string body = Localization.Get("cantAfford");
				body = body.Replace("[ITEM]", Localization.Get("pod"));
				body = body.Replace("[COST]", Data.Cost.ToString());
				body = body.Replace("[CURRENCY]", Localization.Get(currency));
				body = body.Replace("[COMMA]", ",");
				body = body.Replace("[AMOUNT]", User.Me.DarbleCount.ToString());

				string button = Localization.Get("getMoreCurrency");
				button = button.Replace("[CURRENCY]", currency);

				PopupManager.SpawnNotEnoughCyvavelPopup(
					title, body,
					new KeyValuePair<string, Callback>(
						button,
						delegate {
							if ( CBuyMore.Instance ) {
								// Same routing as the cube case, but it opens the cyvavel tab.
								CBuyMore.Instance.ForceOpenCyvavel();
							}
							else {
								DataStore.Add("targetShop", currency);

								// Switch over to the Buy scene this way so it doesn't look awful.
								Singleton<LevelTransitionManager>.Instance.LoadScene("Buy", true, false, null, false, true, true, false);
							}
						}
					),
					null /* OnDismiss = do nothing */,
					true,
					200
				);

				return;
			}
		}
			
		// GIVE ME A NEW SHOOTER, GOD OF DIGITAL RNG!
		JSONObject data = new JSONObject();
		data.AddField("gachaId", Data.ItemId);

		CrittercismManager.LeaveBreadcrumb("Purchasing pack: " + Data.ItemId);
		// An exception, a null response or one without "wonShooter" leaves the screen unchanged.
		NetworkManager.WriteHTTP("gacha.buyGacha", data, delegate(NetworkException exception, JSONObject response) {
			if ( exception == null && response != null ) {
				if ( response.HasField("wonShooter") ) {
					// The analytics look the pack up again by ItemId to report its price and
					// currency.
					AnalyticsManager.LogEvent(GachaData.GetGachaFromID(Data.ItemId).Premium ? "CUBE.LOSE" : "DARBLE.LOSE", new Dictionary<string, object>() {{"lose", GachaData.GetGachaFromID(Data.ItemId).Cost}, {"type", "SALE.POD"}});
					AnalyticsManager.LogEvent("SALE.POD", new Dictionary<string, object>() {{"itemId", GachaData.GetGachaFromID(Data.ItemId).ItemId}, {"price", GachaData.GetGachaFromID(Data.ItemId).Cost}, {"premium", GachaData.GetGachaFromID(Data.ItemId).Premium}});
					
					ShooterInstance instance = new ShooterInstance(response.GetField("wonShooter"));
	
					CrittercismManager.LeaveBreadcrumb("Won shooter: " + instance.ShooterID);
	
					// These entries let the Gacha scene play the won shooter and let the shop
					// reopen on the Shooters tab at the same scroll position.
					DataStore.Add("targetShop", "Shooters");
					DataStore.Add("gachaScrollOffset", CBuyMore.Instance.RandomShootersGrid.transform.position.y);
					DataStore.Add("gachaInitData", new GachaScreen.InitData(Data, instance.ShooterID, false));
					Singleton<LevelTransitionManager>.Instance.LoadScene(
						"Gacha",
						true,
						false,
						null,
						true,
						true,
						true,
						true
					);
				}
			}
		}, null, null);
	}

	public void OnInfoPressed() {
		// Can't buy locked shooters.
		if ( !Data.IsUnlocked() ) {
			return;
		}

		SoundManager.PlaySound(SoundManager.Sound.ButtonClick);

		if ( CBuyMore.Instance != null && CBuyMore.Instance.OrbDisplay != null ) {
			// The orb display receives this entry, which gives it Data and the resolved Shooters.
			CBuyMore.Instance.OrbDisplay.Show(this);
		}
	}
}
