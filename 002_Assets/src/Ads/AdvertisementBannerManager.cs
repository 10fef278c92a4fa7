/*
 * Builds and rotates the banners for the current screen. Initialize runs from Awake when CachedAds
 * has entries, or is called from outside otherwise. It creates one AdvertisementBanner per enabled
 * ad whose displayLocation matches the screen, centres the first and parks the rest one widget
 * width to the left. With more than one banner, Update waits out the current banner's DisplayTime,
 * slides it right by the widget width while the next slides in from the left, and then advances
 * the index.
 */
using UnityEngine;
using System.Collections.Generic;

public class AdvertisementBannerManager : CBaseComponent
{
    public GameObject BannerPrefab;
    public string SceneNameOverride;

    private readonly List<AdvertisementBanner> m_Banners = new List<AdvertisementBanner>();
    private int m_CurIndex;
    private float m_CurAdTimer;

    public static readonly List<JSONObject> CachedAds = new List<JSONObject>();

    private UIWidget m_Widget;
    private bool Initialized;

    private void SetNextIndex()
    {
        // Wraps around, so with three banners index 2 goes back to 0. Update only calls this with
        // two or more banners, so Count is never zero here.
        m_CurIndex = (m_CurIndex + 1) % m_Banners.Count;
    }

    private void InitializeAd(JSONObject ad)
    {
        if (ad.Get("enabled", false))
        {
            string sceneName = string.Empty;
            // SceneNameOverride wins. Otherwise only the Buy and Lobby levels map to a location,
            // and any other level leaves an empty name that matches only ads with an empty or
            // missing displayLocation.
            if (!string.IsNullOrEmpty(SceneNameOverride))
            {
                sceneName = SceneNameOverride;
            }
            else
            {
                switch (Application.loadedLevelName)
                {
                    case "Buy":
                        sceneName = "store";
                        break;
                    case "Lobby":
                        sceneName = "base";
                        break;
                }
            }

            if (ad.Get("displayLocation", string.Empty) == sceneName)
            {
                AdvertisementBanner comp = Instantiate(BannerPrefab).GetComponent<AdvertisementBanner>();
                comp.Initialize(ad);
                m_Banners.Add(comp);
                Transform tran = comp.GetCachedComponent<Transform>();
                tran.SetParent(GetCachedComponent<Transform>());
                tran.localScale = Vector3.one;

                // The first banner starts the rotation timer. Later ones wait to the left, where
                // the slide-in tween starts.
                if (m_Banners.Count == 1)
                {
                    tran.localPosition = Vector3.zero;
                    m_CurAdTimer = Time.time + comp.DisplayTime;
                }
                else
                {
                    tran.localPosition = Vector3.zero - new Vector3(m_Widget.width, 0f, 0f);
                }
            }
        }
    }

    public void Initialize(List<JSONObject> adList)
    {
        // Must be set before InitializeAd runs, because it reads the widget width.
        m_Widget = GetCachedComponent<UIWidget>();

        for (int i = 0; i < adList.Count; i++)
        {
            InitializeAd(adList[i]);
        }

        Initialized = true;

        // The prefab is deactivated only after every copy exists, since Instantiate copies the
        // active state of its source.
        BannerPrefab.SetActive(false);
    }

    public static void ClearCachedAds()
    {
        CachedAds.Clear();
    }


    private void Awake()
    {
        if (CachedAds.Count != 0)
        {
            Initialize(CachedAds);
        }
    }

    private void Update()
    {
        // A single banner never moves. Each switch slides the current banner out and the next one
        // in, and the incoming banner's DisplayTime sets when the next switch happens.
        if (Initialized && m_Banners.Count > 1 && Time.time >= m_CurAdTimer)
        {
            TweenPosition fromTween = m_Banners[m_CurIndex].TweenPos;
            fromTween.worldSpace = false;
            fromTween.from = Vector3.zero;
            fromTween.to = fromTween.from + new Vector3(m_Widget.width, 0f, 0f);

            SetNextIndex();
            m_CurAdTimer = Time.time + m_Banners[m_CurIndex].DisplayTime;

            TweenPosition toTween = m_Banners[m_CurIndex].TweenPos;
            toTween.worldSpace = false;
            toTween.from = Vector3.zero - new Vector3(m_Widget.width, 0f, 0f);
            toTween.to = Vector3.zero;

            fromTween.ResetToBeginning();
            fromTween.PlayForward();

            toTween.ResetToBeginning();
            toTween.PlayForward();
        }
    }
}
