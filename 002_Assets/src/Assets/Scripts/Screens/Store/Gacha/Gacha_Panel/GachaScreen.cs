using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[TutorialStep(1)]
public sealed class GachaScreen : TutorialStepComponent
{
	#region constants
    const float MAX_SPEED = 80f;
	const float MIN_SPEEDSTILLSCROLL = 12f;
	const float MIN_SPEED = 6f;
    const int LOADED_MATERIALS_THRESHOLD = 3;
    #endregion

    public struct InitData
    {
        public GachaData Gacha;
        public string ShooterWon;
        public bool BypassSuperInfo;

        public InitData(GachaData gacha, string shooterWon, bool bypassSuperInfo = false)
        {
            Gacha = gacha;
            ShooterWon = shooterWon;
            BypassSuperInfo = bypassSuperInfo;
        }
    }

    #region Setup
    [Header("Setup")]
    public UILabel PodName;

    public Sprite[] PodImages = new Sprite[0];
    public UI2DSprite PodSprite;
    public UITexture ShooterRenderTex;
    public UIScrollView ShooterScroll;
    public GachaScreenItem ShooterScrollPrefab;
    public UILabel SuperName;
    public GameObject SubTitle;
    public OpenShooterRender ShooterRender;
    public GameObject StarPrefab;
    public UILabel StarCountLabel;
    public UIGrid StarContainer;
    #endregion

    #region Animation
    [Header("Animation")]
    [Space(10f)]
    public TweenAlpha ShooterScrollAlpha;
    public TweenAlpha PodAlpha;
    public TweenAlpha ShooterRenderAlpha;
    public TweenAlpha TapToStopAlpha;
    public TweenAlpha PodNameAlpha;
    public TweenAlpha OkayButtonAlpha;
    public TweenAlpha GlowAlpha;
    public TweenAlpha SuperInfoAlpha;

    public float AccelerationRate = 0.6f;
    public float DecelerationRate = 0.55f;
    public float CurrentSpeed = 0f;
    #endregion

    #region VFX
    [Space(10f)]
    [Header("VFX")]
    public Animator PodVFX;
    public GameObject Lightning;
    public GameObject ClickVFX;
    public GameObject TapLocationVFX;
    public GameObject CenterGlowVFX;
    #endregion

    GachaData m_Gacha;
    List<string> m_ShootersList;
    bool m_Started, m_Chose, m_WaitingInput, m_Decelerating;
    GachaScreenItem m_ShooterWon;
    UIWrapContent m_WrapContent;
    UICenterOnChild m_CenterChild;
    LoopSound m_PulseLoop;
    bool m_BypassSuperInfo;
    bool m_ShooterTransformed = false;

    void Initialize(GachaData gacha, string shooterWon, bool bypassSuperInfo)
    {
        if (gacha == null || string.IsNullOrEmpty(shooterWon))
        {
            Debug.LogError("GachaScreen::Initialize() -> \"gacha\" and/or \"shooterWon\" parameter is null!");
            return;
        }

        m_Gacha = gacha;
        m_ShootersList = new List<string>(m_Gacha.Shooters);

        StarCountLabel.text = ShooterData.GetShooterFromID(shooterWon).Stars.ToString();

        CrittercismManager.LeaveBreadcrumb("Entered GachaScreen Initialize!");

        m_Gacha.GetBigPod((pod) =>
        {
            if (pod == null)
            {        
                Debug.LogWarning("tex downloaded for podUrl is null!");
                return;
            }

            if (PodSprite != null)
            {
                PodSprite.sprite2D = Sprite.Create(pod, new Rect(0f, 0f, pod.width, pod.height), new Vector2(pod.width / 2f, pod.height / 2f));
            }
        });

        PodName.text = m_Gacha.Name.ToUpper();
        PodName.effectColor = m_Gacha.NameOutlineColor;
        PodName.gradientTop = m_Gacha.NameGradientStartColor;
        PodName.gradientBottom = m_Gacha.NameGradientEndColor;

        bool exists = false;
        for (int i = 0; i < m_ShootersList.Count; i++)
        {
            if (m_ShootersList[i] == shooterWon)
            {
                exists = true;
                break;
            }
        }

        if (!exists)
        {
            Debug.LogError("GachaScreen::Initialize() -> shooterWon isn't in the shooters array!");
            return;
        }

        m_ShootersList.UnSort();

        var parentTrans = ShooterScroll.transform;
        for (int i = 0; i < m_ShootersList.Count; i++)
        {
            var newItem = NGUITools.AddChild(ShooterScroll.gameObject, ShooterScrollPrefab.gameObject);

            var item = newItem.GetComponent<GachaScreenItem>();
            if (item == null)
            {
                Debug.LogError("GachaScreen::Initialize() -> No GachaScreenItem script attached to prefab!");
                Destroy(newItem);
                return;
            }

            item.Initialize(m_ShootersList[i], parentTrans);

            if (m_ShooterWon == null && item.ShooterID == shooterWon)
            {
                m_ShooterWon = item;
                Debug.Log("WON " + m_ShooterWon.ShooterID);
            }
        }

        CrittercismManager.LeaveBreadcrumb("Initialized ShooterScroll items!");

        ShooterScrollPrefab.transform.SetParent(transform);

        ShooterScroll.ResetPosition();

        m_WrapContent = ShooterScroll.GetComponent<UIWrapContent>();
        m_CenterChild = ShooterScroll.GetComponent<UICenterOnChild>();
        m_CenterChild.onCenter = OnCenter;

        _gameobject.SetActive(true);

        if (ShooterData.ClosedMaterialsLoaded >= LOADED_MATERIALS_THRESHOLD ||
            ShooterData.OpenedMaterialsLoaded >= LOADED_MATERIALS_THRESHOLD ||
            ShooterData.OpenedSpritesLoaded >= LOADED_MATERIALS_THRESHOLD)
        {
            ShooterData.ClearMaterials(null);
            StartCoroutine(WaitForResourceUnload());

            Debug.Log("GachaScreen::Initialize() -> Clearing out shooter materials and freeing up memory!");
        }
        else
        {
            _gameobject.SetActive(true);
        }

        m_BypassSuperInfo = bypassSuperInfo;

#if !UNITY_WEBPLAYER
		AnalyticsManager.LogEvent("PURCHASE.POD", new Dictionary<string, object> 
		{
			{ "podID", m_Gacha.ItemId }, { "premium", m_Gacha.Premium }, { "price", m_Gacha.Cost }, { "shooterWon", shooterWon }
		});
#endif

        //fade out all music
        SoundManager.FadeOutMusic(2f, 0f);
    }

    #region MonoBehaviour
    void Start()
    {
        var data = DataStore.Get<InitData>("gachaInitData");
        DataStore.Remove("gachaInitData");

        Initialize(data.Gacha, data.ShooterWon, data.BypassSuperInfo);

        InitOpenShooterRender();
    }

    void OnDestroy()
    {
        if (ShooterRender != null)
        {
            Destroy(ShooterRender.gameObject);
        }

        if (m_PulseLoop != null)
        {
            m_PulseLoop.StopLoop(true);
        }

        SoundManager.PlayMusic(SoundManager.Music.Base, true, 1f);
    }
    
    void Update()
    {
        if (m_Started)
        {
            if (!Mathf.Approximately(-CurrentSpeed, 0))
            {
                ShooterScroll.MoveRelative(new Vector3(-CurrentSpeed, 0, 0));
            }

            if (!m_Chose || !m_Decelerating)
            {
                CurrentSpeed += AccelerationRate;

                if (CurrentSpeed >= MAX_SPEED)
                {
                    CurrentSpeed = MAX_SPEED;
                   
                    if (m_WaitingInput && !m_Decelerating)
                    {
                        TapToStopAlpha.PlayForward();
                    }

                    m_Decelerating = true;
                }
            }
            else
            {
                CurrentSpeed -= DecelerationRate;

                if (CurrentSpeed <= MIN_SPEEDSTILLSCROLL)
                {
                    CurrentSpeed = MIN_SPEEDSTILLSCROLL;

                    Transform wonTransform = m_ShooterWon.transform;

                    float diff = (-ShooterScroll.transform.localPosition.x - wonTransform.localPosition.x);
                    if (Mathf.Abs(diff) <= m_WrapContent.itemSize / 2f)
                    {
                        CurrentSpeed = 0f;
                        m_CenterChild.enabled = true;
                        m_CenterChild.CenterOn(m_ShooterWon.transform);

                        m_Started = m_Chose = m_WaitingInput = false;
                    }
                    else if (diff < 0f && Mathf.Abs(diff) <= (ShooterScroll.panel.width / 2f))
                    {
                        CurrentSpeed = MIN_SPEED;
                    }
                }
            }
        }

        GlowAlpha.transform.position = m_ShooterWon.GetCachedComponent<Transform>().position;
    }

    void OnApplicationPause(bool pauseStatus)
    {
        //if the app goes to the background during the GachaScreen,
        //make sure to close the OpenShooterRender so it doesn't go into
        //the DontDestroyOnLoad NGUI hierarchy, as it would be active again
        //after opening the app again since it's a child of shooter item
        if (pauseStatus)
        {
            Destroy(ShooterRender.gameObject);

            OnOkayPressed();
        }
    }
    #endregion

    #region private methods
    void OnCenter(GameObject centeredObject)
    {
        CrittercismManager.LeaveBreadcrumb("Centered on won shooter!");

        Transform parent = ShooterScroll.transform;

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child == null)
            {
                continue;
            }

            GachaScreenItem gachaItem = child.GetComponent<GachaScreenItem>();

            if (gachaItem == null || gachaItem == m_ShooterWon)
            {
                continue;
            }

            gachaItem.FadeOut();
        }
    
        GlowAlpha.PlayForward();

        PodAlpha.SetOnFinished(delegate
        {
        });
        PodAlpha.from = 0f;
        PodAlpha.PlayReverse();

        ShooterRenderAlpha.PlayForward();

        if (PodVFX != null)
        {
            PodVFX.SetBool("Exit", true);

            if (Lightning != null)
            {
                Lightning.SetActive(false);
            }
        }

        if (m_PulseLoop != null)
        {
            m_PulseLoop.StopLoop(true);
        }

        SoundManager.PlaySound(SoundManager.Sound.GachaOpen, 1f, false);
        SoundManager.PlaySound(SoundManager.Sound.MatchFound, 1f, false);

        PodNameAlpha.SetOnFinished(PodAlphaFinished);
        PodNameAlpha.PlayForward();
    }

    void InitOpenShooterRender()
    {
        var prefab = Resources.Load("Prefabs/GUI/OpenShooterRender");
        if (prefab == null)
        {
            Debug.LogError("GachaScreen::InitOpenShooterRender() -> OpenShooterRender prefab not found in: Prefabs/GUI/OpenShooterRender");
            return;
        }

        var go = Instantiate(prefab) as GameObject;
        var open = go.GetComponent<OpenShooterRender>();
        if (open == null)
        {
            Debug.LogError("GachaScreen::InitOpenShooterRender() -> OpenShooterRender script not attached to prefab!");
            Destroy(go);
            return;
        }

        open.gameObject.SetActive(false);
        open.transform.SetParent(null);

        open.RenderTexture = ShooterRenderTex;
        open.DelayTextureAssign = false;
        open.InitializeOnStart = open.DestroyPrevious = open.OverrideDefaultRotation = open.OverrideDefaultScale = true;
        open.StartingAnimDelay = 2f;

        open.StartingAnim = "Transform";

        open.OpenShooterParent.localPosition = new Vector3(0f, -1f, 4f);
        open.OpenShooterParent.localEulerAngles = new Vector3(0f, -180f, 0f);
        open.OpenShooterParent.localScale = Vector3.one;

        var cam = open.RenderCamera;
        cam.orthographic = true;
        cam.orthographicSize = 2.15f;

        ShooterRender = open;
        ShooterRender.ShooterItemID = m_ShooterWon.ShooterID;
        ShooterRender.OnLoad.Set(this, "SetShooterTransform");
        ShooterRender.gameObject.SetActive(true);

        CrittercismManager.LeaveBreadcrumb("Created ShooterRender!");
    }

    void SetShooterTransform()
    {
        if (ShooterRender != null && ShooterRender.GetOpenModel != null)
        {
            int gachaLayer = LayerMask.NameToLayer("GachaModel");

            NGUITools.SetLayer(ShooterRender.gameObject, gachaLayer);
            ShooterRender.RenderCamera.cullingMask = (1 << gachaLayer);

            Transform model = ShooterRender.GetOpenModel.transform;
            model.localEulerAngles = new Vector3(0f, 0f, 0f);            
            model.localPosition = Vector3.zero;
        }
    }

    void RevealOkayButton()
    {
        SuperName.cachedTransform.parent.GetComponent<BoxCollider>().enabled = true;

        SuperInfoAlpha.PlayForward();
        OkayButtonAlpha.PlayForward();

        User.Me.CheckCollectionProgress();
    }

    IEnumerator WaitThenPlayCenterVFX()
    {
        yield return new WaitForSeconds(0.45f);

        CenterGlowVFX.SetActive(true);

        yield break;
    }

    IEnumerator WaitForResourceUnload()
    {
        var response = Resources.UnloadUnusedAssets();

        while (!response.isDone)
        {
            yield return null;
        }

        _gameobject.SetActive(true);

        yield break;
    }

    IEnumerator WaitThenPlayBGM(bool bypassSuperInfo)
    {
        yield return new WaitForSeconds(3.75f);

        SoundManager.PlayBaseMusic();

        if (!bypassSuperInfo)
        {
            yield return new WaitForSeconds(1f);

            Callback okayCallback = () =>
            {
                RevealOkayButton();
            };

            SuperDemonstrationWindow.Open(Special.SpecialList[m_ShooterWon.m_ShooterData.SpecialIndex], true, okayCallback);
            PlayerPrefs.SetInt(Special.SpecialList[m_ShooterWon.m_ShooterData.SpecialIndex].UnlocalizedName, 1);
        }

        yield break;
    }

    IEnumerator WaitThenPlayReverseTransform(bool bypassSuperInfo)
    {
        yield return new WaitForSeconds(0.75f);

        SoundManager.PlaySound(SoundManager.Sound.LevelUp, 1f, false);

        OpenShooterController controller = ShooterRender.GetModelController;
        if (controller != null)
        {
            controller.PlayReverseTransform(() =>
            {
                if (bypassSuperInfo)
                {
                    RevealOkayButton();
                }

                if (controller != null)
                {
                    controller.PlayVictory(null);
                }
            });
        }
        else
        {
            Debug.LogError("OpenShooterController of ShooterRender is null!");
            if (bypassSuperInfo)
            {
                RevealOkayButton();
            }
        }
    }

    //used to play delayed alphas after the pod has turned into the won shooter
    void PodAlphaFinished()
    {
        if (m_ShooterTransformed)
        {
            return;
        }

        m_ShooterTransformed = true;

        ShooterScrollAlpha.delay = 0f;
        ShooterScrollAlpha.ClearOnFinished();
        ShooterScrollAlpha.PlayReverse();

        //make sure to change this before changing the alpha, so it doesn't look weird
        PodName.text = m_ShooterWon.ShooterName.ToUpper();
        PodName.applyGradient = false;
        PodName.effectColor = Color.black;

        SuperName.text = m_ShooterWon.SuperName;
        SubTitle.SetActive(false);
        SuperName.cachedTransform.parent.gameObject.SetActive(true);

        PodNameAlpha.ClearOnFinished();
        PodNameAlpha.PlayReverse();

        string id = Special.SpecialList[m_ShooterWon.m_ShooterData.SpecialIndex].UnlocalizedName;
        bool bypassSuperInfo = m_BypassSuperInfo || PlayerPrefs.GetInt(id, 0) == 1;

        StartCoroutine(WaitThenPlayBGM(bypassSuperInfo));
        StartCoroutine(WaitThenPlayReverseTransform(bypassSuperInfo));
    }
    #endregion

    #region public methods
    public void OnTap()
    {
        if (!m_WaitingInput)
        {
            return;
        }

        CrittercismManager.LeaveBreadcrumb("Tapped to stop scroll!");

        m_Chose = true;
        m_WaitingInput = false;

        if (TapLocationVFX)
        {
            TapLocationVFX.transform.position = UICamera.lastWorldPosition;
            TapLocationVFX.SetActive(true);
        }

        if (ClickVFX)
        {
            ClickVFX.SetActive(true);
        }

        SoundManager.PlaySound(SoundManager.Sound.GachaTap, 1f, false);

        TapToStopAlpha.style = UITweener.Style.Once;
        TapToStopAlpha.SetOnFinished(delegate
            {
                if (Mathf.Approximately(TapToStopAlpha.value, 1.0f))
                {
                    TapToStopAlpha.PlayReverse();
                    TapToStopAlpha.SetOnFinished(delegate
                        {
                        });
                }
            });
    }

    public void OnOkayPressed()
    {
        SoundManager.PlayBaseMusic();

        if (CurrentStep != null)
        {
            CompleteStep();
        }
        else
        {
            Singleton<LevelTransitionManager>.Instance.PopScene();
        }
    }

    public void StartScrollAlpha()
    {
        CrittercismManager.LeaveBreadcrumb("Started scroll!");

        ShooterScrollAlpha.PlayForward();
        StartCoroutine(WaitThenPlayCenterVFX());
    }

    public void StartPodVFX()
    {
        CrittercismManager.LeaveBreadcrumb("Started PodVFX!");

        m_Started = true;
        m_WaitingInput = true;

        if (PodVFX != null)
        {
            PodVFX.gameObject.SetActive(true);
        }

        m_PulseLoop = SoundManager.PlaySoundLoop(SoundManager.Sound.GachaPulse, -1, false, 1f);
    }

    public void OnSuperInfoPress()
    {
        SuperDemonstrationWindow.Open(Special.SpecialList[m_ShooterWon.m_ShooterData.SpecialIndex], true, null);
    }
    #endregion

    #region TutorialStepComponent
	protected override void OnStartTutorial(uint step)
	{
#if !UNITY_WEBPLAYER
        AnalyticsManager.LogEvent("TUTORIAL.OPEN_POD", new Dictionary<string, object> { { "step", CurrentStep } });
#endif
	}

    protected override void OnStepCompleted(uint step)
    {
        switch (step)
        {
            case 1u: // Used for battle
                DarbotNet.GetBotSetTimes(FilterBots);
				break;
        }
    }

	void FilterBots(List<ReducedUser> bots)
	{
		var optico = bots.Find(match => match.UserID == "optico" || (match.Name == "optico" && match.TimeRemaining <= 0L));
		ReducedUser user;

		if (optico != null)
		{
			user = optico;
		}
		else
		{
			user = bots.Find(match => match.TimeRemaining <= 0L);
		}

		if (user == null)
		{
			PopupManager.SpawnArceeConfirm("There were no bots available to complete TutorialStep 1.",
				new KeyValuePair<string, Callback>("WAIT", Singleton<LevelTransitionManager>.Instance.PopScene),
				new KeyValuePair<string, Callback>("SKIP", () =>
					{
						Singleton<LevelTransitionManager>.Instance.LoadScene(Application.loadedLevelName, true, false, null, true, true, true, true);
								
						CompleteStep();
					}), null, false);

			return;
		}

		AnalyticsManager.LogEvent("TUTORIAL.PLAY_OPTICO", new Dictionary<string, object> { { "step", CurrentStep } });

		DataStore.Add("gamemode", GameManager.GameMode.BOT);
		DataStore.Add("botId", user.UserID);
		BattleSelectItem.EnterTier("home", GameManager.GameMode.BOT);
	}
	#endregion
}
