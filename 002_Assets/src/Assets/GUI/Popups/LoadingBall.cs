/*
 * Implements a loading-ball popup that eases its fill sprite toward a target progress and plays
 * exit animations when told the load is complete. LevelTransitionManager sets its progress and
 * labels. AdvanceState starts the exit, and once all three TransitionAnimItems report ended, the
 * callback set by SetOnFinished runs.
 */
using UnityEngine;

public class LoadingBall : CBaseComponent {
		
	public UI2DSprite progress;
	public Animator anim;
	public Animator progressAnim;
	public Animator textAnim;
	public TransitionAnimItem progressItem;
	public TransitionAnimItem textItem;
	public TransitionAnimItem ballItem;
	public UILabel label;

	private Callback mCallback;
	private float curTime;
	private float curProgress;
	private float desiredProgress;
	private bool closeOnLoad;

	public float progressSpeed = 0.3f;

	public void AdvanceState()
	{
		if(anim != null)
			anim.SetBool("LoadComplete", true);

		if(progressAnim != null)
			progressAnim.SetBool("LoadComplete", true);

		if(textAnim != null)
			textAnim.SetBool("LoadComplete", true);
	}

	public void AnimationDone()
	{
		if(progressItem.hasEnded && textItem.hasEnded && ballItem.hasEnded)
			if(mCallback != null)
				mCallback();
	}
	
	/// <summary>
	/// Eases the fill toward desiredProgress. curTime grows by deltaTime*progressSpeed and is never
	/// reset, so each frame closes a growing share of the gap. Example with 0.1 s frames from 0 to
	/// 1: curTime 0.03 gives 0.03, then 0.06 gives 0.088.
	/// </summary>
	public void Update()
	{
		if(curProgress < desiredProgress)
		{
			curTime += Time.deltaTime * progressSpeed;		
			progress.fillAmount = Mathf.Lerp(curProgress, desiredProgress, curTime);
			curProgress = progress.fillAmount;
		}
	}
	
	public void SetOnFinished(Callback callback)
	{
		mCallback = callback;
	}
	
	/// <summary>
	/// With closeOnLoad set, a value of 1 or more closes the ball and the fade through the manager.
	/// </summary>
	public void UpdateProgress(float val)
	{
		desiredProgress = val;
		
		if(closeOnLoad)
		{
			if(desiredProgress >= 1)
			{
				LevelTransitionManager.Instance.CloseLoad(true);
			}
		}
	}

	public void UpdateLabel(string text = "")
	{
		if (string.IsNullOrEmpty(text))
			return;

		if(label)
		{
			
			var uiLoc = label.GetComponent<UILocalize>();

			if (uiLoc != null)
				uiLoc.key = text;

			label.text = Localization.Get(text);
		}
	}
	
	public void SetCloseOnLoad(bool val)
	{
		closeOnLoad = val;
	}
}
