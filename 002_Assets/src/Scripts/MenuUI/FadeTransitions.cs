/*
 * Full-screen fade shown around scene loads. The loadIn flag marks two phases. The first
 * fadeInHandler call comes from the alpha tween finishing, or from Initialize when transitions are
 * off; it marks the fade-in done and releases the FadeIn callback waiting in waitForLoad. The
 * second call destroys the object. FadeOut plays the alpha tween in reverse so that its finish
 * makes the second call, and without transitions it destroys the object at once.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

public class FadeTransition : CBaseComponent
{
	public TweenAlpha alphaTween;
    public bool loadIn = false;
	
	public TweenPosition MovingBG;
	public UILabel TipLabel;
	public Sprite LongLoadImg;

	/// <summary>
	/// Long-load mode is detected by MovingBG being inactive, which ShowLongLoad sets.
	/// </summary>
	public bool IsShowingLongLoad { get {return !MovingBG._gameobject.activeInHierarchy; } }

    public void Initialize()
    {
        if (LevelTransitionManager.EnableTransitions)
        {
            alphaTween.AddOnFinished(fadeInHandler);
        }
        else
        {
            fadeInHandler();
        }
    }
    public void FadeIn(Callback result, float alphaTo = 1f)
    {
        // Without transitions the callback runs immediately, and fadeInHandler then destroys the
        // object if Initialize already set loadIn.
        if (!LevelTransitionManager.EnableTransitions)
        {
            if (result != null)
                result();

            fadeInHandler();
            return;
        }


		UIWidget widget = GetCachedComponent<UIWidget>();
		if(widget != null)
		{
			widget.updateAnchors = UIRect.AnchorUpdate.OnEnable;
			
			// The widget is anchored to the LevelTransitionManager transform and stretched across
			// it, extending one unit past it at the bottom and the top.
			widget.leftAnchor.target = widget.rightAnchor.target = widget.bottomAnchor.target = widget.topAnchor.target = Singleton<LevelTransitionManager>.Instance.GetCachedComponent<Transform>();
			widget.leftAnchor.Set(0f, 0f);
			widget.rightAnchor.Set(1f, 0f);
			widget.bottomAnchor.Set(0f, -1f);
			widget.topAnchor.Set(1f, 1f);
		}
		if(MovingBG != null)
		{
			MovingBG.SetOnFinished( OnTweenPosEnd );
		}
		
		alphaTween.to = alphaTo;
		// Resetting first restarts the fade from its start value, even if the tween was mid-play
		// or finished.
		alphaTween.ResetToBeginning();
        alphaTween.PlayForward();
		
		// The caller's callback is held until loadIn is set, which happens when the alpha tween
		// finishes.
		StartCoroutine(waitForLoad(delegate()
		                           {
			if (result != null)
				result();
		} ));


    }

    public void FadeOut()
    {
        if (LevelTransitionManager.EnableTransitions)
        {
            if (alphaTween != null)
            {
                alphaTween.PlayReverse();
				if(MovingBG != null)
				{
					// The moving background also fades, by playing its own TweenAlpha forward.
					var tempBG = MovingBG.GetComponent<TweenAlpha>();
					if(tempBG != null)
						tempBG.PlayForward();
				}
            }
        }
        else
        {
            Destroy(_gameobject);
        }
    }
	
    public void fadeInHandler()
    {
        if (!loadIn)
        {
            loadIn = true;
        }
        else
        {
            Destroy(_gameobject);
        }
    }

	
	/// <summary>
	/// Swaps in LongLoadImg, shows the tip label's parent with the given localization key, and
	/// hides MovingBG. An empty tip keeps the label's current key.
	/// </summary>
	public void ShowLongLoad(string tip = "loadTip-1")
	{
		var tempSprite = GetCachedComponent<UI2DSprite>();
		if(tempSprite != null)
		{
			tempSprite.color = Color.white;
			tempSprite.sprite2D = LongLoadImg;
		}
		if(TipLabel != null)
		{
			TipLabel.cachedTransform.parent.gameObject.SetActive(true);
			if(!string.IsNullOrEmpty(tip))
			{
			var skrip = TipLabel.GetComponent<UILocalize>();
				skrip.key = tip;
				skrip.OnLocalize();
			}
		}
		if(MovingBG != null)
			MovingBG._gameobject.SetActive(false);
		
		
	}
	
	private void OnTweenPosEnd()
	{
		if(MovingBG != null)
		{
			// Each time the position tween ends, it is played forward again after a two second
			// delay.
			MovingBG.delay = 2f;
			MovingBG.PlayForward();
		}
	}
	
	
	private IEnumerator waitForLoad(Callback result)
	{
		// Yields one frame at a time until fadeInHandler has set loadIn.
		while(!loadIn)
		yield return null;
		
		result();
	}
}
