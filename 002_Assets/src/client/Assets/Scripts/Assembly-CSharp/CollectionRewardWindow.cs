/*
 * Fills a popup with a collection's title, its reward portraits and one portrait per shooter in
 * the collection, then fades it in once every portrait reports it is initialized. Show sets m_Open
 * so further calls are ignored until WaitAndClean resets it. CloseClicked plays the fade in
 * reverse and starts WaitAndClean, which tears the grid down and hides everything again.
 * m_Portraits is filled by Show and polled by WaitAndShow, and a loading popup covers the wait
 * until the fade starts.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class CollectionRewardWindow : CBaseComponent
{
	public UILabel Title;

    public ShooterPortrait RewardPortrait;
    public GameObject RewardPortraitContainer;
    public UIGrid ShooterGrid;

    private bool m_Open = false;
    private List<ShooterPortrait> m_Portraits = new List<ShooterPortrait>();

    private void Awake()
    {
        _gameobject.SetActive(false);
    }

    public void Show(CollectionData collection)
    {
        if (m_Open)
            return;
        m_Open = true;

        _gameobject.SetActive(true);

        Title.text = collection.Name;

        // One reward uses the standalone portrait; otherwise each child portrait of the container
        // takes the rewards in order, so three children read Reward[0], Reward[1] and Reward[2].
        if (collection.Reward.Length == 1)
        {
            RewardPortrait.gameObject.SetActive(true);
            RewardPortrait.Initialize(collection.Reward[0]);
            m_Portraits.Add(RewardPortrait);
        }
        else
        {
            RewardPortraitContainer.gameObject.SetActive(true);
            var rewardPortraits = RewardPortraitContainer.GetComponentsInChildren<ShooterPortrait>();
            var rewardCounter = 0;
            foreach (var portrait in rewardPortraits)
            {
                portrait.Initialize(collection.Reward[rewardCounter++]);
                m_Portraits.Add(portrait);
            }
        }

        // The grid's first child is the template: it is cloned once per shooter and then
        // destroyed.
        var turnInPrefab = ShooterGrid.GetChild(0).gameObject;
        foreach (var shooter in collection.Shooters)
        {
            var portrait = NGUITools.AddChild<ShooterPortrait>(ShooterGrid.gameObject, turnInPrefab);
            portrait.Initialize(shooter);
            m_Portraits.Add(portrait);
        }
        Destroy(turnInPrefab);

        StartCoroutine(LevelTransitionManager.Instance.ShowLoadingPopup(string.Empty));
        StartCoroutine(WaitAndShow());
    }

    IEnumerator WaitAndShow()
    {
        // Checks the list once per frame and stops only when every portrait reports Initialized;
        // an empty list passes on the first check.
        bool allInitialized = false;
        do
        {
            allInitialized = true;
            foreach (var portrait in m_Portraits)
            {
                if (!portrait.Initialized)
                {
                    allInitialized = false;
                    break;
                }
            }
            yield return null;
        }
        while (!allInitialized);

        ShooterGrid.Reposition();

        yield return new WaitForSeconds(0.5f);

        GetComponent<TweenAlpha>().PlayForward();
        LevelTransitionManager.Instance.CloseLoad(false);
    }

    public void CloseClicked()
    {
        GetComponent<TweenAlpha>().PlayReverse();
        StartCoroutine(WaitAndClean());
    }

    IEnumerator WaitAndClean()
    {
        // Waiting the tween's duration lets the reverse fade finish before anything is destroyed
        // or hidden.
        yield return new WaitForSeconds(GetComponent<TweenAlpha>().duration);

        // The first grid child is kept because the next Show reads GetChild(0) as its clone
        // template.
        bool first = true;
        foreach (var child in ShooterGrid.GetChildList())
        {
            if (!first)
            {
                GameObject.Destroy(child.gameObject);
            }
            first = false;
        }
        m_Portraits.Clear();

        m_Open = false;

        RewardPortrait.gameObject.SetActive(false);
        RewardPortraitContainer.gameObject.SetActive(false);
        _gameobject.SetActive(false);
    }
}
