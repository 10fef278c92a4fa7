/*
 * Drives one planet tile in the battle select list. Initialize fills the cost, prize, XP and
 * star-progress widgets from a TierData and the current user, then decides whether the tile shows
 * as locked. When a star was just earned and animation is requested, WaitAndStar animates the new
 * star. StartUnlockPlanet then runs WaitAndUnlock, one tile after another, on each tile whose
 * unlock requirement that star just met. The IDs of those tiles are shared through the DataStore
 * key "planetUnlock", which keeps them drawn as locked until Unlock removes it. Update scales the
 * tile by its distance from the scroll view's center and, for the home tier, tints a location
 * indicator. EnterTier and OnPlayPressed check fields, affordability and popups before storing the
 * chosen level and tier in the DataStore and loading a scene.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// This component represents TierData in the world with corresponding 3d geometry and data.
/// </summary>
public sealed class BattleSelectItem : CBaseComponent
{
	/// <summary>
	/// Parent scroll view found in Start; while it is null, Update skips the distance-based
	/// scaling.
	/// </summary>
	private UIScrollView	m_ScrollView = null;
	/// <summary>
	/// Distance from the scroll center at which the tile is scaled down to its minimum. Start
	/// replaces it with four grid cell widths when a UIGrid exists; otherwise this default stays.
	/// </summary>
	private float			m_GridSize = 4000.0f;
	/// <summary>
	/// Base delay in seconds for the star and unlock animations. WaitAndStar waits half of it, and
	/// WaitAndUnlock waits all of it before its own steps.
	/// </summary>
	public static readonly	float	STAR_WAIT	= 1.5f;
	
    public UI2DSprite       PlanetImage;
    public UILabel          LoadingLabel;

    public GameObject		StarContainer;
    public GameObject		MainContainer;
    public GameObject       LockSprite;
    public GameObject       UnlockArea;
    public UILabel          UnlockLabelA;
    public UIWidget         UnlockStarContainer;


    
    [SpaceAttribute(10)]
    [HeaderAttribute("Stars")]
    public UI2DSprite[] StarFills = new UI2DSprite[3];
    public UILabel          WinsLabel;
    public UILabel          StarProgressLabelA;
    public UILabel          StarProgressLabelB;
	
	
    [HeaderAttribute("Prize Fields")]
    [SpaceAttribute(10)]
    public UIWidget         DarblePrize;
    public UIWidget         CubePrize;
    public UILabel          PrizeValueLabel;
    public UILabel          ExpLabel;
    public UIWidget         Multiplier;
    public UIWidget         DoubleText;


    [HeaderAttribute("Cost Fields")]
    [SpaceAttribute(10)]
    public UILabel          CostHeaderLabel;
    public UILabel          MinimumCostHeaderLabel;
    public UIWidget         DarbleCost;
    public UIWidget         CubeCost;
    public UILabel          CostValueLabel;

    [SpaceAttribute(10)]
    public UIWidget         CaptureOn;
    public UIButton         PlayButton;

    [SpaceAttribute(10)]
    public UILabel          ShooterStarReqLabel;
	
	
    [SpaceAttribute(10)]
    public UI2DSprite LocationIndicator = null;
    /// <summary>
    /// Phase of the home tier's pulsing location indicator; it grows by 2 per second in Update.
    /// </summary>
    private float m_LocAlpha = 0.0f;
	/// <summary>
	/// Indicator tints for the location service states, picked by the switch in Update.
	/// </summary>
	private static readonly Color GPS_WAITING_COLOR = "8E8E8E".Parse(Color.grey);
	private static readonly Color GPS_SUCCESS_COLOR = "00FF36".Parse(Color.green);
	private static readonly Color GPS_FAILURE_COLOR = "F71D1D".Parse(Color.red);
	
	
	//--------------------------------------------------------------------
	// Static Methods
	public static string ShortenNumber(double number)
	{
		// Values below 100000 get no suffix, so the thousands suffix starts at 100k. Example:
		// 45,000 is rounded at step 1 and printed as is, while 250,000 becomes 250 and is rounded
		// at step 1 with thousandSuffix.
		if(number < 100000)
			return NumberExtensions.Round(number, 1.0).ToString();
		else if(number < 1000000)
		{
			// In each magnitude band the rounding step grows with the quotient: below 10 the step
			// is 0.01, below 100 it is 0.1, and otherwise 1. Example: 1,234,567 falls in the
			// million band, giving 1.234567, so it is rounded at step 0.01.
			double numberDiv = number / 1000.0;
			if (numberDiv < 10.0)
			{
				return NumberExtensions.Round(numberDiv, 0.01).ToString("G29") + Localization.Get("thousandSuffix");
			}
			else if (numberDiv < 100.0)
			{
				return NumberExtensions.Round(numberDiv, 0.1).ToString("G29") + Localization.Get("thousandSuffix");
			}
			else
			{
				return NumberExtensions.Round(numberDiv, 1.0).ToString("G29") + Localization.Get("thousandSuffix");
			}
		}
		else if(number < 1000000000)
		{
			double numberDiv = number / 1000000.0;
			if (numberDiv < 10.0)
			{
				return NumberExtensions.Round(numberDiv, 0.01).ToString("G29") + Localization.Get("millionSuffix");
			}
			else if (numberDiv < 100.0)
			{
				return NumberExtensions.Round(numberDiv, 0.1).ToString("G29") + Localization.Get("millionSuffix");
			}
			else
			{
				return NumberExtensions.Round(numberDiv, 1.0).ToString("G29") + Localization.Get("millionSuffix");
			}
		}
		else
		{
			double numberDiv = number / 1000000000.0;
			if (numberDiv < 10.0)
			{
				return NumberExtensions.Round(numberDiv, 0.01).ToString("G29") + Localization.Get("billionSuffix");
			}
			else if (numberDiv < 100.0)
			{
				return NumberExtensions.Round(numberDiv, 0.1).ToString("G29") + Localization.Get("billionSuffix");
			}
			else
			{
				return NumberExtensions.Round(numberDiv, 1.0).ToString("G29") + Localization.Get("billionSuffix");
			}
		}
	}
	
	private static Callback<Sprite> cb;
    private static Callback cbUnlock;

	private const string STARBURST_PREFAB 	= "Prefabs/GUI/VFX/StarBurst";
    private const string UNLOCK_PREFAB       = "Prefabs/GUI/VFX/chiclet_unlock_effect";

	
    public TierData Tier { get; private set; }
	
	public bool CostsPremium
	{
		get
		{
			// True when the tier charges either a fixed or a minimum premium amount.
			return Tier != null && (Tier.Cost.ContainsKey(CostType.premium) || Tier.Cost.ContainsKey(CostType.minPremium));
		}
	}

	/// <summary>
	/// Returns true only when a newly earned star is animated and it unlocks at least one other
	/// planet. The caller can use this to know that unlock coroutines are running and popups are
	/// suppressed. A null tier, or an ItemId starting with "invalid", destroys the tile and returns
	/// false.
	/// </summary>
	public bool Initialize(TierData tierData, bool showAnim)
	{
		bool rt = false; /*For unlocking planet logic*/
		if (tierData == null)
		{
			Debug.LogError("Tier Data is null!");
			Destroy(_gameobject);
			return rt;
		}
		if (tierData.ItemId.StartsWith("invalid"))
		{
			Debug.LogError("Improperly loaded Tier -> " + tierData.ToString());
			Destroy(_gameobject);
			return rt;
		}
		
		Tier = tierData;
		gameObject.name = Tier.ItemId;
		
        // Minimum-cost tiers show the multiplier and "minimum cost" header instead of a prize
        // value. A tier is free only when it has no minimum cost and both its premium and cyvavel
        // costs are missing or zero.
        bool minCurrency            = Tier.Cost.ContainsKey(CostType.minCyvavel) || Tier.Cost.ContainsKey(CostType.minPremium);
        bool cost_uses_cubes        = Tier.Cost.ContainsKey(CostType.premium) || Tier.Cost.ContainsKey(CostType.minPremium);
        bool basic_cost_0           = !Tier.Cost.ContainsKey(CostType.premium) || Tier.Cost[CostType.premium] == 0;
        bool dblez_cost_0           = !Tier.Cost.ContainsKey(CostType.cyvavel) || Tier.Cost[CostType.cyvavel] == 0;
        bool is_free                = !minCurrency && basic_cost_0 && dblez_cost_0;
        bool reward_contains_cubes  = Tier.Reward.ContainsKey(RewardType.premium);

        LoadingLabel.cachedGameObject.SetActive(true);
        Multiplier.cachedGameObject.SetActive(minCurrency);
        DoubleText.cachedGameObject.SetActive(minCurrency);
        PrizeValueLabel.cachedGameObject.SetActive(!minCurrency);
        DarbleCost.cachedGameObject.SetActive(!cost_uses_cubes);
        CubeCost.cachedGameObject.SetActive(cost_uses_cubes);
        DarblePrize.cachedGameObject.SetActive(!reward_contains_cubes);
        CubePrize.cachedGameObject.SetActive(reward_contains_cubes);
        CostHeaderLabel.cachedGameObject.SetActive(!minCurrency);
        MinimumCostHeaderLabel.cachedGameObject.SetActive(minCurrency);

        // A shooter star requirement of 0 hides its label; any other value is shown as a number.
        if (Tier.ShooterStarReq == 0)
        {
            ShooterStarReqLabel.cachedGameObject.SetActive(false);
        }
        else
        {
            ShooterStarReqLabel.text = Tier.ShooterStarReq.ToString();
        }
        
        if (minCurrency)
        {
            // Minimum-cost tiers show only the minimum amount in the currency chosen by
            // cost_uses_cubes. The prize label stays hidden for them.
            CostValueLabel.text = cost_uses_cubes ? ShortenNumber(Tier.Cost[CostType.minPremium]) : ShortenNumber(Tier.Cost[CostType.minCyvavel]);
        }
        else if (is_free)
        {
            // Free tiers show a localized "free!" in place of a cost, and still show the prize.
            CostValueLabel.text = Localization.Get("free") + "!";
            CostValueLabel.color = "00ff11".Parse(Color.white);
            PrizeValueLabel.text = reward_contains_cubes ? ShortenNumber(Tier.Reward[RewardType.premium]) : ShortenNumber(Tier.Reward[RewardType.cyvavel]);
        }
        else
        {
            //Cost/Prize labels must be different types
            CostValueLabel.text =  cost_uses_cubes ? ShortenNumber(Tier.Cost[CostType.premium]) : ShortenNumber(Tier.Cost[CostType.cyvavel]);
            PrizeValueLabel.text = reward_contains_cubes ? ShortenNumber(Tier.Reward[RewardType.premium]) : ShortenNumber(Tier.Reward[RewardType.cyvavel]);
        }
		
		// XP is shown only when the reward has an exp entry, for example "+50 XP".
		ExpLabel.cachedGameObject.SetActive(Tier.Reward.ContainsKey(RewardType.exp));
		if (Tier.Reward.ContainsKey(RewardType.exp))
            ExpLabel.text = "+" + Tier.Reward[RewardType.exp] + " XP";

        CaptureOn.cachedGameObject.SetActive(Tier.Stealing);

		// Now we have tier so do star stuff
		int starsUnlocked	= User.Me.Stars.ContainsKey(Tier.ItemId) ? User.Me.Stars[Tier.ItemId] : 0;
		int winsDone		= User.Me.Stats.TierWins.ContainsKey(Tier.ItemId) ? User.Me.Stats.TierWins[Tier.ItemId] : 0;

		// Requirements come from the star after the ones already earned. Example: with 1 star
		// earned, Tier.Stars[1] is used. Once every star is earned the requirement is 0, so no
		// progress text is written.
		int winsRequired = starsUnlocked < Tier.Stars.Count ? Tier.Stars[starsUnlocked].starRequirements.wins : 0;
		
		WinsLabel.text = winsDone.ToString() + " " + Localization.Get("wins");
		
		int winsLeft = winsRequired - winsDone;
		if (winsLeft < 0)
			winsLeft = 0;
		
		// StarProgressLabelA can be written three times, once each for wins, plays and rivals. The
		// last unmet requirement overwrites the earlier ones, so rivals take priority over plays,
		// and plays over wins.
		if (winsLeft > 0)
		{
			// The [STAR] placeholder and all spaces are stripped from the localized prefix. The
			// amount of wins goes into the B label.
			StarProgressLabelA.text = Localization.Get("tierStarNextA").Replace("[STAR]", string.Empty).Replace(" ", string.Empty);
			StarProgressLabelB.text = Localization.Get("tierStarNextB").Replace("[AMOUNT]", winsLeft.ToString());
		}

		int playsDone	= User.Me.Stats.TierPlays.ContainsKey(Tier.ItemId) ? User.Me.Stats.TierPlays[Tier.ItemId] : 0;
		int playsRequired = starsUnlocked < Tier.Stars.Count ? Tier.Stars[starsUnlocked].starRequirements.played : 0;
		
		int playsLeft = playsRequired - playsDone;
		if (playsLeft < 0)
			playsLeft = 0;
		
		if (playsLeft > 0)
		{
			StarProgressLabelA.text = playsLeft + " " + Localization.Get("tierStarNextPlays");
		}
		
		int rivalsRequired = starsUnlocked < Tier.Stars.Count ? (int)Tier.Stars[starsUnlocked].starRequirements.rivals : 0;
		
		// Rivals count against the user's total rival count, not a per-tier value.
		int rivalsLeft = rivalsRequired - (int)User.Me.Stats.RivalCount;
		if (rivalsLeft < 0)
			rivalsLeft = 0;
		
		if (rivalsLeft > 0)
		{
			StarProgressLabelA.text = rivalsLeft + " " + Localization.Get("tierStarNextRivals");
		}

		bool starUnlocked = User.Me.StarUnlocked.Contains(Tier.ItemId);

		// Only animate when asked to and when this tier is flagged as having just earned a star.
		// Otherwise the current star count is shown at once.
		if (starUnlocked && showAnim)
		{
			StartCoroutine(WaitAndStar(starsUnlocked));
            List<string> unlockedTiers = FindUnlockedPlanet();
            if (unlockedTiers.Count > 0)
            {
                rt = true; /*Unlock planet logic*/
                // Popups stay suppressed until WaitAndUnlock on the unlocking tile calls
                // SuppressPopups(false).
                PopupManager.SuppressPopups(true);
                StartCoroutine(StartUnlockPlanet(unlockedTiers));
            }

            // The list is stored even when empty. CheckLockPlanet reads it so the tiles about to
            // unlock keep their locked look until their animation runs.
            DataStore.Add("planetUnlock", unlockedTiers);
		}
		else
		{
			Star(starsUnlocked);
			
		}

        // Asset loading starts only for fully initialized tiers; CheckAssets can also be called
        // later.
        if (Tier.FullyInitialized)
            CheckAssets();

		// The location indicator's parent is shown only on the "home" tier, matching the tinting
		// in Update.
		LocationIndicator.transform.parent.gameObject.SetActive(Tier.ItemId == "home");

		CheckLockPlanet();
		return rt;
	}
	
	/// <summary>
	/// Locks the tile when any required planet has fewer stars than its UnlockPlanetStars entry, or
	/// when the tile is listed under "planetUnlock" and is waiting for its unlock animation.
	/// neededTier ends up as the first unmet requirement or, if none is unmet, as the last one
	/// iterated; its name fills the unlock text.
	/// </summary>
	void CheckLockPlanet()
	{
		bool isLockedPlanet	= false;
		
		TierData neededTier = null;
		uint neededStars = 0;
		
		foreach(KeyValuePair<string, uint> pair in Tier.UnlockPlanetStars)
		{
			neededTier = TierData.GetLevelFromID(pair.Key);
			neededStars = pair.Value;
			if(!User.Me.Stars.ContainsKey(pair.Key) || User.Me.Stars[pair.Key] < pair.Value)
			{
				isLockedPlanet = true;
				break;
			}
		}
		
		
		if(!isLockedPlanet && DataStore.Has<List<string>>("planetUnlock"))
		{
			isLockedPlanet = DataStore.Get<List<string>>("planetUnlock").Contains(Tier.ItemId);
		}
		
		
		if(isLockedPlanet)
		{
			// Hides every direct child except the three containers, then every child of
			// MainContainer except LockSprite. Unlock reverses exactly this set.
			foreach(Transform t in transform)
			{
				if(t.gameObject == MainContainer || t.gameObject == StarContainer || t.gameObject == UnlockArea)
					continue;

				t.gameObject.SetActive(false);
			}
			
			foreach(Transform t in MainContainer.transform)
			{
				if(t == LockSprite.transform)
					continue;
				
				t.gameObject.SetActive(false);
			}
			
			
			// Disabling MainContainer's collider stops the locked tile from taking presses.
			MainContainer.GetComponent<BoxCollider>().enabled = false;
			LockSprite.SetActive(true);
			UnlockArea.SetActive(true);
			
			UnlockLabelA.text = Localization.Get("unlockTierBy").Replace("[PLANET]", neededTier.Name);
			
			PlanetImage.color = Color.gray;
			StartCoroutine(WaitAndLock());
		}
	}
	
	/// <summary>
	/// Reverses CheckLockPlanet's lock and clears "planetUnlock" so later Initialize calls no
	/// longer treat listed tiles as locked. Each re-shown child fades from alpha 0 to 1 over one
	/// second, and the gray planet tint returns to white over one second.
	/// </summary>
	void Unlock()
	{
		DataStore.Remove("planetUnlock");		
		string neededTierName = string.Empty;
		uint neededStars = 0;
		foreach(KeyValuePair<string, uint> pair in Tier.UnlockPlanetStars)
		{
			if(!User.Me.Stars.ContainsKey(pair.Key) || User.Me.Stars[pair.Key] < pair.Value)
			{
				neededTierName = TierData.GetLevelFromID(pair.Key).Name;
				neededStars = pair.Value;
				break;
			}
		}
		
		foreach(Transform t in transform)
		{
			if(t.gameObject == MainContainer || t.gameObject == StarContainer || t.gameObject == UnlockArea)
				continue;
			
			t.gameObject.SetActive(true);
			TweenAlpha twa = TweenAlpha.Begin(t.gameObject, 1.0f, 1.0f);
			// The tween starts from 0, and its current value is set to 0 as well, so the fade
			// begins fully transparent instead of from the child's existing alpha.
			twa.value = twa.from = 0.0f;
		}
		
		foreach(Transform t in MainContainer.transform)
		{
			if(t == LockSprite.transform)
				continue;
			
			t.gameObject.SetActive(true);	

			TweenAlpha twa = TweenAlpha.Begin(t.gameObject, 1.0f, 1.0f);
			twa.value = twa.from = 0.0f;
		}		
		MainContainer.GetComponent<BoxCollider>().enabled = true;
		LockSprite.SetActive(false);
		UnlockArea.SetActive(false);

		TweenColor.Begin(PlanetImage.gameObject, 1, Color.white);

		// The progress labels are hidden even when stars are still missing.
		LoadingLabel.cachedGameObject.SetActive(false);
        StarProgressLabelA.cachedTransform.parent.gameObject.SetActive(false);
        StarProgressLabelB.cachedTransform.parent.gameObject.SetActive(false);		

		TweenAlpha tweenAlpha = PlayButton.GetComponent<TweenAlpha>();
		if (tweenAlpha != null)
		{
			// Once the play button's fade finishes, its default color is set to white.
			tweenAlpha.SetOnFinished(delegate() { PlayButton.defaultColor = Color.white; });
		}
	}
	
	
	/// <summary>
	/// Collects the other tiers whose unlock requirement names this tier and equals the user's
	/// current star count on it exactly. Example: a requirement of 2 is included when the user has
	/// 2 stars but not when they have 3, so only the star that reaches the requirement triggers the
	/// unlock.
	/// </summary>
	List<string> FindUnlockedPlanet()
	{
		List<string> Result = new List<string>();
		
        for (int i = 0; i < TierData.Tiers.Count; ++i)
        {
            TierData tierData = TierData.Tiers[i];
            if (Tier.ItemId == tierData.ItemId)// skip current tier
				continue;
			
			if(tierData.UnlockPlanetStars.ContainsKey(Tier.ItemId))
			{
				int		neededStarCount = (int)tierData.UnlockPlanetStars[Tier.ItemId];
				int		starCount = User.Me.Stars[Tier.ItemId];
				
				if(starCount == neededStarCount)
                {
					Result.Add(tierData.ItemId);
                }
			}
		}
		
		
		return Result;
	}
	
	/// <summary>
	/// Runs the unlock animations one after another: each yield waits for the previous tile's
	/// WaitAndUnlock to finish. It also waits for the end of the frame before each lookup.
	/// </summary>
	IEnumerator StartUnlockPlanet(List<string> tierIDs)
	{
		foreach(string tierId in tierIDs)
		{
			yield return new WaitForEndOfFrame();
			BattleSelectItem item = LevelSelect.Instance.FindPlanetByID(tierId);
			
			if(item != null)
			{
                yield return item.StartCoroutine(item.WaitAndUnlock());
			}
			else
			{
				Debug.LogError("Could not find BattleSelectItem with tier: " + tierId + " in LevelSelect!");
			}
		}
	}
	
	
	IEnumerator WaitAndLock()
	{
		yield return new WaitForEndOfFrame();
	}
	
	
	void Star(int starsUnlocked)
	{
		// Open stars
		for (int i = 0 ; i < StarFills.Length ; ++i)
		{
			StarFills[i].cachedGameObject.SetActive(starsUnlocked > i);
		}
		
		// turn on/off next win star block
        StarProgressLabelA.cachedTransform.parent.gameObject.SetActive(starsUnlocked < StarFills.Length);
        StarProgressLabelB.cachedTransform.parent.gameObject.SetActive(starsUnlocked < StarFills.Length);

        WinsLabel.cachedTransform.parent.gameObject.SetActive(starsUnlocked >= StarFills.Length);
	}
	
	
	/// <summary>
	/// Waits 1.5 s plus about 0.267 s (0.6 / 2.25) so the star animation can play. It then asks
	/// LevelSelect to center this tile and polls each frame until LevelSelect.PrevTier equals this
	/// tier.
	/// </summary>
	IEnumerator WaitAndUnlock()
	{
		yield return new WaitForSeconds(STAR_WAIT); /** Wait for some time*/
        yield return new WaitForSeconds(0.6f / 2.25f);/*Wait for the star being unlocked to finish.*/
        LevelSelect.Instance.StartCoroutine(LevelSelect.Instance.WaitThenCenter(this.GetCachedComponent<Transform>(), false));
		
        // wait until the panel is centered. See BgScroller.
        while (LevelSelect.PrevTier != Tier.ItemId)
            yield return null;
        // After a further second, the unlock effect is spawned at MainContainer's position.
        yield return new WaitForSeconds(1f);
        GameObject gameobj = null;
        UnityEngine.Object unlockPrefab = Resources.Load(UNLOCK_PREFAB);

        if (unlockPrefab != null)
        {
            gameobj = Instantiate(unlockPrefab, MainContainer.transform.position, Quaternion.identity) as GameObject;
        }
        else
        {
            Debug.LogError("UNLOCK_PREFAB not found at: " + UNLOCK_PREFAB);
        }
        #region Unlock particle systems
        // For up to one second the effect is pinned to MainContainer, following the tile if it
        // moves. The lock sprite is hidden after 0.1 s. The loop also ends early if the effect
        // object is destroyed.
        float preTime = Time.time + 0.1f;
        float prevStopTime = Time.time + 1.0f;
        Transform prevTran = gameobj.transform;

        while (prevTran != null && Time.time < prevStopTime)
        {
            prevTran.position = MainContainer.transform.position;
            if (Time.time >= preTime)
            {
                LockSprite.SetActive(false);
                preTime = 0.0f;
            }
            yield return null;
        }
        #endregion

		Unlock();
        // Pairs with SuppressPopups(true) in Initialize.
        PopupManager.SuppressPopups(false);
	}
	

    /// <summary>
    /// Shows one star fewer and waits 0.75 s (STAR_WAIT / 2). It then spawns a starburst on the
    /// newly earned star and, after about 0.267 s more, shows the full count. Finally it clears the
    /// user's just-earned flags.
    /// </summary>
    IEnumerator WaitAndStar(int starsUnlocked)
	{
        Star(starsUnlocked - 1);/*Star u the frist star*/
        yield return new WaitForSeconds(STAR_WAIT / 2f);
		
		// With 0 stars there is no earned star to burst on, so StarFills[-1] is never indexed.
		if(starsUnlocked > 0)
        {
            UnityEngine.Object starBursPrefab = Resources.Load(STARBURST_PREFAB);
            if (starBursPrefab != null)
            {
                Instantiate(starBursPrefab, StarFills[starsUnlocked - 1].cachedTransform.position, Quaternion.identity);
            }
            else
            {
                Debug.LogWarning("STARBURST_PREFAB not found at: " + STARBURST_PREFAB);
            }
        }
		float starDelay = 0.6f / 2.25f;
		yield return new WaitForSeconds(starDelay);
		
		
		Star(starsUnlocked);
		// Clearing the just-earned flags keeps later Initialize calls from replaying the
		// animation.
		User.Me.ClearStarsUnlocked();
	}
	
	/// <summary>
	/// Requests the tier's screenshot texture. When it arrives, SetSprite applies it and onDone
	/// runs afterwards. Without a Tier it logs and returns, and onDone is not called.
	/// </summary>
	public void CheckAssets(Callback onDone = null)
	{
		if (Tier == null)
		{
			Debug.LogError("NULL TierData when attempting to CheckAssets!");
			return;
		}
		
		// Screenshot
		Tier.ConfirmAssets(new Callback<Texture2D>((Texture2D tex) => { SetSprite(tex); if (onDone != null) onDone.Invoke(); }), null);
	}
	
	
	public void EnableDisablePlayButton(bool enable)
	{
		if(PlayButton != null)
		{
			PlayButton.isEnabled = enable;
		}
		else
		{
			Debug.LogWarning("PlayButton is null!");
		}
	}
	/// <summary>
	/// Builds a sprite covering the whole texture. The loading label is hidden even when the
	/// texture is null.
	/// </summary>
	private void SetSprite(Texture2D tex)
	{
		if (PlanetImage != null && tex != null)
			PlanetImage.sprite2D = 
				Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(tex.width / 2f, tex.height / 2f));
		if (LoadingLabel != null)
			LoadingLabel.cachedGameObject.SetActive(false);
	}
	
	
	void Start()
	{
		// The scale range is measured in grid cells: with a cellWidth of 300, tiles reach minimum
		// scale 1200 units from center.
		m_ScrollView = GetComponentInParent<UIScrollView>();
		if(m_ScrollView != null)
		{
			UIGrid grid = m_ScrollView.GetComponent<UIGrid>();
			if(grid != null)
				m_GridSize = grid.cellWidth * 4.0f;
		}
	}
	
	void Update()
	{
		if(m_ScrollView != null)
		{
			// Dirty but far less flicker due to optimization on ugui side
			Transform trans = this.GetCachedComponent<Transform>();
			
			// The scroll view's local x is negated to get the content position at the view's
			// center, and the tile's distance from that point sets its scale.
			float distFromCenter = Mathf.Abs(trans.localPosition.x - -(m_ScrollView.transform.localPosition.x));
			
			// The scale falls linearly and is clamped to 0.85–1. Example: with m_GridSize 1200, a
			// distance of 120 gives 0.9 and a distance of 600 gives 0.85.
			float scale = Mathf.Clamp(1.0f - distFromCenter / m_GridSize, 0.85f, 1.0f);
			
			trans.localScale = new Vector3(scale, scale, 1.0f);
		}
		
		if (Tier != null && Tier.ItemId == "home")
		{
			m_LocAlpha += Time.deltaTime * 2.0f;
			
			switch(LocationService.ServiceState)
			{
			case LocationService.State.Inactive:
				LocationIndicator.color = GPS_WAITING_COLOR;
				LocationIndicator.alpha = 0.5f;
				break;
			case LocationService.State.Waiting:
				LocationIndicator.color = GPS_WAITING_COLOR;
				// PingPong of a phase that grows by 2 per second runs the alpha 0→1→0 once per
				// second.
				LocationIndicator.alpha = Mathf.PingPong(m_LocAlpha, 1.0f);
				break;
			case LocationService.State.Success:
				LocationIndicator.color = GPS_SUCCESS_COLOR;
				LocationIndicator.alpha = 1.0f;
				break;
			case LocationService.State.Fail:
				LocationIndicator.color = GPS_FAILURE_COLOR;
				LocationIndicator.alpha = 1.0f;
				break;
			}
		}
	}
	
	
	void OnDestroy()
	{
	}
	
	
	//--------------------------------------------------------------------
	// Button Handlers
	public static void EnterTier(string tierId, GameManager.GameMode mode)
	{
		TierData retrievedTier = TierData.GetLevelFromID(tierId);
		if (retrievedTier == null)
		{
			Debug.LogWarning("Cannot find TierData for given tierId of: " + tierId);
			return;
		}
		
		DataStore.Remove("tier");
		DataStore.Remove("groupId");
		DataStore.Remove("groupName");
		DataStore.Remove("rivalId");
		DataStore.Remove("rivalName");
		
		if (retrievedTier.Fields.Count != 0)
		{
            uint userHaveCost;

            // For minimum-cost tiers this holds the user's balance; otherwise it holds the tier's
            // own listed cost, or 0 if none.
            if (retrievedTier.Cost.ContainsKey(CostType.minCyvavel))
            {
                userHaveCost = User.Me.DarbleCount;
            }
            else if (retrievedTier.Cost.ContainsKey(CostType.minPremium))
            {
                userHaveCost = User.Me.PremiumCount;
            }
            else
            {
                CostType costType = retrievedTier.Cost.ContainsKey(CostType.cyvavel) ? CostType.cyvavel : CostType.premium;
                userHaveCost = retrievedTier.Cost.ContainsKey(costType) ? retrievedTier.Cost[costType] : 0;
            }

			// Affordable tiers get a random field from Tier.Fields. The mode, field and tier go
			// into the DataStore before PlayField is loaded.
			if (retrievedTier.CanAfford)
			{
				// Get random level here
				string fieldUsed = CRandomizer.GetRandom(retrievedTier.Fields);
				
				DataStore.Add("gamemode", mode);
				DataStore.Add("level", fieldUsed); // This is passed in between levels
				DataStore.Add("tier", retrievedTier.ItemId);
                Singleton<LevelTransitionManager>.Instance.LoadScene("PlayField", true, false, null, true, true, true, true);
			}
			else
			{
				// "Cubes" or "Cyvavel" is used both as the currency text in the popup and as the
				// targetShop key for the Buy scene.
				string cost = retrievedTier.Cost.ContainsKey(CostType.premium) || retrievedTier.Cost.ContainsKey(CostType.minPremium) ? "Cubes" : "Cyvavel";
                // For minimum-cost tiers the shown amount is replaced by the minimum cost, so the
                // popup always names the tier's required amount.
                uint userCost = userHaveCost;
                if (retrievedTier.Cost.ContainsKey(CostType.minCyvavel))
                {
                    userCost = retrievedTier.Cost[CostType.minCyvavel];
                }
                else if (retrievedTier.Cost.ContainsKey(CostType.minPremium))
                {
                    userCost = retrievedTier.Cost[CostType.minPremium];
                }
				string title = Localization.Get("notEnoughCurrencyHeader");
				title = title.Replace("[CURRENCY]", cost);
				
				string body = Localization.Get("cantAffordPlanet");
				body = body.Replace("[COST]", userCost.ToString());
				body = body.Replace("[CURRENCY]", cost);
				string buyString = Localization.Get("getMoreCurrency");
				buyString = buyString.Replace("[CURRENCY]", cost);
				
				DialogPopup popup = PopupManager.SpawnDialog(title, body, new KeyValuePair<string, Callback>(buyString, 
					new Callback(() =>
					{
						DataStore.Add("targetShop", cost);
                        Singleton<LevelTransitionManager>.Instance.LoadScene("Buy", true, false, null, false, true, true, false);
					})), null, true, 200, 52);
			}
		}
		else
		{
			Debug.LogError("BattleSelectItem::EnterTier -> Could not find playfield associated with this tier!");
			PopupManager.SpawnError("unrecoverableError", null, 2.0f, "fields == 0");
		}
	}
	
	
	/// <summary>
	/// Play handler for this tile. It records the tier as LevelSelect.PrevTier, then goes through
	/// these checks in order: equipped shooter, the lead shooter's stars, playfields,
	/// affordability, and the capture and all-in popups. Only then does it store the level and tier
	/// and load a scene.
	/// </summary>
	public void OnPlayPressed()
	{
		if(Tier == null)
			return;
		
		DataStore.Remove("tier");
		DataStore.Remove("groupId");
		DataStore.Remove("groupName");
		DataStore.Remove("rivalId");
		DataStore.Remove("rivalName");
		
		LevelSelect.PrevTier = Tier.ItemId;
		if (User.Me.EquippedShooter == null)
		{
            // With no equipped shooter, a dialog with the login shooter's closed sprite and a shop
            // button is shown instead of playing.
            ShooterData shooter = ShooterData.GetShooterFromID(ConfigData.LoginShooter);

            shooter.GetClosedSprite(new Callback<Sprite>(
            (sprite) =>
            {
                PopupManager.SpawnImageDialog("noShooterEquipped", "goToInventoryEquipShooter", sprite, new KeyValuePair<string, Callback>(
                        "goToShop", new Callback(() =>
                        {
                            DataStore.Add("targetShop", "Shooters");

                            Singleton<LevelTransitionManager>.Instance.LoadScene("Buy", true, false, null, false, true, true, false);
                        })), null, true);
            }));
            return;
        }
        #region shooter satr req

        // Blocks the tier when the lead shooter has fewer stars than ShooterStarReq. A null lead
        // shooter skips this check.
        ShooterData shootInstance=	User.Me.GetLeadShooterInstance();
		if (shootInstance != null) 
		{
			if(shootInstance.Stars < this.Tier.ShooterStarReq)
			{
				string title = Localization.Get("shooterPlanetReqTitle").Replace("[COUNT]", this.Tier.ShooterStarReq.ToString());
				string body = Localization.Get("shooterPlanetReqBody").Replace("[COUNT]", this.Tier.ShooterStarReq.ToString());
				
				
				PopupManager.SpawnDialog(title, body,
				                         new KeyValuePair<string, Callback>("okay", null), null,
				                         false, 0, 52);
				return;
			}
		}
        #endregion
        if (Tier.Fields.Count != 0)
		{
            uint userHaveCost;

            if (Tier.Cost.ContainsKey(CostType.minCyvavel))
            {
                userHaveCost = User.Me.DarbleCount;
            }
            else if (Tier.Cost.ContainsKey(CostType.minPremium))
            {
                userHaveCost = User.Me.PremiumCount;
            }
            else
            {
                CostType costType = Tier.Cost.ContainsKey(CostType.cyvavel) ? CostType.cyvavel : CostType.premium;
                userHaveCost = Tier.Cost.ContainsKey(costType) ? Tier.Cost[costType] : 0;
            }

			if (Tier.CanAfford)
			{
				// Once a level is being selected, further presses are ignored so the scene load is
				// not repeated.
				if(LevelSelect.Instance.SelectingLevel) // hackfix - shooting react multiple time
					return;
				
				// Runs only after any confirmation popups. The home tier opens GroupManager and
				// sets SelectingLevel; other tiers open PlayField.
				Callback menuStart = new Callback(() =>
				{	
					// Get random level here
					string fieldUsed = CRandomizer.GetRandom(Tier.Fields);
						
					DataStore.Add("level", fieldUsed); // This is passed in between levels
					DataStore.Add("tier", Tier.ItemId);
					
					if(Tier.ItemId == "home")
                    {
						LevelSelect.Instance.SelectingLevel = true;
						Singleton<LevelTransitionManager>.Instance.LoadScene("GroupManager", true, false, null, true, true, true, true);

					}
					else
                    {
						Singleton<LevelTransitionManager>.Instance.LoadScene("PlayField", true, false, null, true, true, true, true);		
                    }
				});

				ShooterData shooter = ShooterData.GetShooterFromID(User.Me.EquippedShooter.ShooterID);
				
                // Minimum-cost tiers show an all-in warning before starting. Capture tiers played
                // with a non-premium shooter show the capture popup first, so those popups are
                // chained when both apply.
                if(Tier.Cost.ContainsKey(CostType.minCyvavel) || Tier.Cost.ContainsKey(CostType.minPremium))
                {
                    CostType costType = Tier.Cost.ContainsKey(CostType.minCyvavel) ? CostType.minCyvavel : CostType.minPremium;
                    if (Tier.Stealing && !shooter.Premium)
					{
						Callback shootCaptureCB = new Callback(() => { PopupManager.SpawnAllInWarningPopup(costType, null, menuStart); });
						PopupManager.SpawnShooterCapturePopup(null, shootCaptureCB);
					}
					else
					{
						PopupManager.SpawnAllInWarningPopup(costType, null, menuStart);
					}
				}
				else if(Tier.Stealing && !shooter.Premium)
				{
					PopupManager.SpawnShooterCapturePopup(null, menuStart);
				}
				else
				{
					menuStart();
				}
			}
			else
			{
				string cost = Tier.Cost.ContainsKey(CostType.premium) || Tier.Cost.ContainsKey(CostType.minPremium) ? "Cubes" : "Cyvavel";
                uint userCost = userHaveCost;
                if (Tier.Cost.ContainsKey(CostType.minCyvavel))
                {
                    userCost = Tier.Cost[CostType.minCyvavel];
                }
                else if (Tier.Cost.ContainsKey(CostType.minPremium))
                {
                    userCost = Tier.Cost[CostType.minPremium];
                }
				
				string title = Localization.Get("getMore");
				
				string body = Localization.Get("cantAffordPlanet");
				body = body.Replace("[COST]", userCost.ToString());
				body = body.Replace("[CURRENCY]", cost);
				string buyString = Localization.Get("getMoreCurrency");
				buyString = buyString.Replace("[CURRENCY]", cost);

				// No monies
                if (cost == "Cubes")
                {
                    // Is Cube requirement - so just the normal.
                    PopupManager.SpawnDialog(title, body, new KeyValuePair<string, Callback>(buyString,
                        new Callback(() =>
                        {
                            DataStore.Add("targetShop", cost);
                            Singleton<LevelTransitionManager>.Instance.LoadScene("Buy", true, false, null, false, true, true, false);
                        })), null, true, 200, 52);
                }
                else
                {
                    PopupManager.SpawnNotEnoughCyvavelPopup(title, body, new KeyValuePair<string, Callback>(buyString,
                        new Callback(() =>
                        {
                            DataStore.Add("targetShop", cost);
                            Singleton<LevelTransitionManager>.Instance.LoadScene("Buy", true, false, null, false, true, true, false);
                        })), null, true, 200);
                }
			}
		}
		else
		{
			Debug.LogError("BattleSelectItem::OnPlayPressed -> Could not find playfield associated with this tier!");
			PopupManager.SpawnError("unrecoverableError", null, 2.0f, "fields == 0");
		}
	}
	
	
	public void OnInfoPressed()
	{
		// Opens the reward window for this tile's tier, which may still be null.
		TierRewardWindow.Open(Tier);
	}
}
