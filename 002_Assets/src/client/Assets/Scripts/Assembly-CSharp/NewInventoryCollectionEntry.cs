/*
 * Fills one collection row: the banner and title art, name styling, a pip bar and counter for
 * owned shooters, and a portrait for each shooter. The GetBanner, GetTitle and GetBadge callbacks
 * fill the images, and the reward button opens RewardInfoPopup. DelayedStart waits a frame before
 * sizing the pip bar, then one more before resizing the shooter grid's columns and asking it to
 * lay out.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class NewInventoryCollectionEntry : CBaseComponent
{
	public CollectionData Data { get; private set; }

	public UITexture BannerSprite;
	public UILabel NameLabel;
    public UITexture TitleSprite;

    [Space(10)]
    [Header("<< Completion Status >>")]
	public PipProgressBar CompletionProgress;
    public UIGrid CompletionProgressBG;
	public UIGrid CompletionProgressFG;
	public UITexture CompletionCrest;
	public UI2DSprite CompletionFrame;
    public UILabel CompletionProgressLabel;

    [Space(10)]
    [Header("<< Buttons >>")]
	public UIEventTrigger InfoButton;
    public CollectionRewardWindow RewardInfoPopup;

	public UIWidget ShootersWidget;
	public UILabel ShootersLabel;
	public UIGrid ShootersGrid;
	public UIWidget ShooterPrefab;

	[Space(10)]
	[Header("<< Shooter Content >>")]
	public float IdealCellWidth = 223f;


	public void Initialize(CollectionData data)
	{
	    Data = data;
		
        // The inset ranges from 0.015 to 0.05 of the width on each side, per GetRelativeEdge.
        var inset = GetRelativeEdge();
        BannerSprite.leftAnchor.relative = inset;
        BannerSprite.rightAnchor.relative = 1f - inset;

		NameLabel.text = Localization.Get(Data.Subtitle).ToUpper();
		NameLabel.effectColor = Data.NameOutlineColor;
		NameLabel.gradientTop = Data.NameGradientStartColor;
		NameLabel.gradientBottom = Data.NameGradientEndColor;
		
		// The zero-padded order makes names compare in display order as strings; DisplayOrder 7
		// gives "007 " followed by the name.
		name = Data.DisplayOrder.ToString().PadLeft(3, '0') + " " + data.Name;
		
		uint NumberCollected = CollectionData.CollectionProgress(Data);
		uint ShooterCount = (uint)Data.Shooters.Length;


        Data.GetBanner(sprite =>
		    {
		        BannerSprite.mainTexture = sprite;
		    }
		);


        Data.GetTitle(sprite =>
		    {
		        TitleSprite.mainTexture = sprite;
		    }
		);

        if (Data.IsComplete)
		{
            Data.GetBadge(sprite =>
                {
                    CompletionCrest.mainTexture = sprite;
                }
            );

		    CompletionCrest.alpha = 1f;
		    CompletionFrame.alpha = 1f;
		}
		else
		{
		    CompletionCrest.alpha = 0f;
		    CompletionFrame.alpha = 0f;
		}

        // The first pip in each grid is the template; cloning it ShooterCount - 1 times leaves one
        // pip per shooter, for example 6 pips for 6 shooters. Each clone is named with its index
        // padded to three digits, such as "005".
        var newPipFG = CompletionProgressFG.transform.GetChild(0).gameObject;
		var newPipBG = CompletionProgressBG.transform.GetChild(0).gameObject;

        for (int i = 1; i < ShooterCount; i++)
        {
            var tempFGGO = NGUITools.AddChild(CompletionProgressBG.gameObject, newPipBG);
            var tempBGGO = NGUITools.AddChild(CompletionProgressFG.gameObject, newPipFG);
            tempFGGO.name = tempBGGO.name = i.ToString().PadLeft(3, '0');
        }
		
        CompletionProgressBG.Reposition();
        CompletionProgressFG.Reposition();

        // Pips are looked up only after cloning and layout, so the value set next covers them all.
        CompletionProgress.FindPips();

		CompletionProgress.Value = NumberCollected;

        CompletionProgressLabel.text = Data.IsComplete ? Localization.Get("complete") : String.Format("{0}/{1}", NumberCollected, ShooterCount);

		// adjust the scale of the portrait pips depending on how many there are
        var maxColumns = ShootersGrid.GetComponent<UIWidget>().width / ShootersGrid.cellWidth;

        var numRows = Mathf.CeilToInt(ShooterCount / maxColumns);

        var totalHeight = (int)170 + (int)(ShootersGrid.cellHeight * numRows);

        var scaling = 1f / numRows;

        ShootersWidget.GetComponent<TweenHeight>().to = totalHeight;

		ShootersLabel.text = Data.IsComplete ? Localization.Get("complete") : String.Format("{0}/{1}", NumberCollected, ShooterCount);

        foreach (var shooterId in Data.Shooters)
        {
            var portrait = NGUITools.AddChild<NewInventoryCollectionEntryShooter>(ShootersGrid.gameObject, ShooterPrefab.cachedGameObject);
            portrait._gameobject.SetActive(true);
			// A portrait is highlighted when its ID matches collectionCompleteShooter, which
			// NewInventory removes only after all entries are initialized.
			portrait.Initialize(shooterId,User.Me.OwnsShooter(shooterId),scaling, DataStore.Get<string>("collectionCompleteShooter",null) == shooterId, Data.Reward);
		}


		StartCoroutine(DelayedStart());
	}

	public void OnInfoPressed()
	{
	    RewardInfoPopup.Show(Data);
	}

	IEnumerator DelayedStart()
	{
	    yield return 0;

		int total = Data.Shooters.Length;
		// The bar widens by 35 per shooter from a base of 40, so 6 shooters make it 250 wide.
		int progressWidth = 40 + (35 * total);
		CompletionProgress.GetComponent<UIWidget>().width = progressWidth;
		Vector2 progressPos = CompletionProgress.transform.localPosition;
		progressPos.x = 20 - (BannerSprite.width / 2f);
		CompletionProgress.transform.localPosition = progressPos;

        yield return 0;

        // Same column fit as the inventory grid: a 900 wide grid with IdealCellWidth 223 gets 4
        // columns of 225.
        var maxColumns = ShootersGrid.GetComponent<UIWidget>().width / IdealCellWidth;
        var colWidth = ShootersGrid.GetComponent<UIWidget>().width / Mathf.Floor(maxColumns);
        ShootersGrid.cellWidth = colWidth;
        ShootersGrid.maxPerLine = Mathf.FloorToInt(maxColumns);

		ShootersGrid.repositionNow = true;
	}

	private float GetRelativeEdge()
	{
		// The screen ratio maps to 0..1 as in NewInventory.GetCollectionOffset, giving an inset
		// from 0.015 to 0.05.
		float widthRatio = Mathf.Clamp01((((float)Screen.width/(float)Screen.height) - 0.5625f) / 0.1875f);
		
		//nudge the inventory based on these ratios
		float Temp = 0.015f + (0.035f * widthRatio);
		
		return Temp;
	}
}
