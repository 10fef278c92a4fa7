/*
 * Base for popups shown by PopupManager. Initialize stores the finish callback and hides the
 * object, and EnableInk shows a WasinkCamera for 0.4 seconds before WasinkFinished reveals the
 * popup and plays its entry tweens. Close plays those tweens in reverse, and DestroyPopup then
 * runs mOnFinish, then OnDestroyDelegate, then destroys the object.
 */
using System;
using UnityEngine;

public abstract class PopupBase : CBaseComponent
{
	public delegate void PopupDestroyDelegate();

	private GameObject mWasink;

	protected bool mCanClose = true;

	protected bool mCanDismiss = true;

	public UITweener[] EntryTweeners;

	public PopupDestroyDelegate OnDestroyDelegate;

	public float AutoDismiss;

	protected Callback mOnFinish;

	/// <summary>
	/// Loaded once, shared by every popup and cleared on quit.
	/// </summary>
	public static GameObject WasinkPrefab = null;

	public bool CanDismiss
	{
		get
		{
			return mCanDismiss;
		}
		set
		{
			mCanDismiss = value;
		}
	}

	public bool CanClose
	{
		get
		{
			return mCanClose;
		}
		set
		{
			mCanClose = value;
		}
	}

	public static void OnApplicationQuit()
	{
		WasinkPrefab = null;
	}

	public void Initialize(bool canClose, Callback onFinish = null)
	{
		mOnFinish = onFinish;
		mCanClose = canClose;
		// Hidden so nothing shows before the ink delay ends.
		_gameobject.SetActive(false);
	}

	private void WasinkFinished()
	{
		_gameobject.SetActive(true);
		// With no entry tweens, it creates and stores a 0.2 second fade from alpha 0 to 1, so
		// Close has a tween to reverse.
		if (EntryTweeners == null || EntryTweeners.Length == 0)
		{
			TweenAlpha tweenAlpha = TweenAlpha.Begin(_gameobject, 0.2f, 1f);
			tweenAlpha.from = 0f;
			tweenAlpha.AddOnFinished(EntryAnimationComplete);
			EntryTweeners = new UITweener[1] { tweenAlpha };
			return;
		}
		for (int i = 0; i < EntryTweeners.Length; i++)
		{
			UITweener uITweener = EntryTweeners[i];
			if (i == 0)
			{
				// Only the first tween reports completion, so EntryAnimationComplete runs once.
				uITweener.AddOnFinished(EntryAnimationComplete);
			}
			uITweener.PlayForward();
		}
	}

	public virtual void EntryAnimationComplete()
	{
		UnityEngine.Object.Destroy(mWasink);
		if (AutoDismiss > 0f)
		{
			// For example, an AutoDismiss of 1.25 closes the popup 1.25 seconds after its entry
			// animation ends.
			Invoke("Close", AutoDismiss);
		}
	}

	public virtual void Close()
	{
		Close(false);
	}

	public virtual void Close(bool immediate)
	{
		if (immediate)
		{
			DestroyPopup();
			return;
		}
		for (int i = 0; i < EntryTweeners.Length; i++)
		{
			UITweener uITweener = EntryTweeners[i];
			if (i == 0)
			{
				// SetOnFinished replaces the entry handler, so reversing does not rerun
				// EntryAnimationComplete; the popup is destroyed when the first tween finishes.
				uITweener.SetOnFinished(DestroyPopup);
			}
			uITweener.PlayReverse();
		}
	}

	public virtual void DestroyPopup()
	{
		if (mOnFinish != null)
		{
			mOnFinish();
		}
		if (OnDestroyDelegate != null)
		{
			OnDestroyDelegate();
		}
		UnityEngine.Object.Destroy(gameObject);
	}

	public void EnableInk()
	{
		if (WasinkPrefab == null)
		{
			WasinkPrefab = Resources.Load("Prefabs/GUI/Popup/WasinkCamera") as GameObject;
		}
		mWasink = UnityEngine.Object.Instantiate(WasinkPrefab);
		mWasink.transform.SetParent(Singleton<PopupManager>.Instance.transform);
		mWasink.SetActive(true);
		Invoke("WasinkFinished", 0.4f);
	}

	public virtual void OnClick()
	{
		if (mCanClose)
		{
			Close();
		}
	}
}
