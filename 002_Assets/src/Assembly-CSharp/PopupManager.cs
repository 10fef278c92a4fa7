/*
 * Singleton that builds popups from prefabs and shows one at a time. Each Spawn helper gets a
 * popup from CreatePopup, which instantiates the prefab inactive under this object and hands it to
 * ShowPopup; the helper then calls the popup's own Initialize. ShowPopup makes the popup active or
 * queues it. When the active popup is destroyed, its OnDestroyDelegate calls ShowNext, which shows
 * the next queued popup or destroys this manager once the queue is empty. Suppress holds popups
 * back until SuppressPopups(false).
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Prefab("Prefabs/GUI/Popup/PopupManager")]
public class PopupManager : Singleton<PopupManager>
{
	/// <summary>
	/// While true, a new popup becomes active without ink, sound or entry animation, and the queue
	/// does not advance.
	/// </summary>
	public static bool Suppress { get; private set; }

	/// <summary>
	/// The default autoDismiss of 1.25 closes the toast 1.25 seconds after its entry animation; 0
	/// keeps it open with a cancel button instead.
	/// </summary>
	public static ToastPopup SpawnToast(string title, string body = null, Callback onFinish = null, float autoDismiss = 1.25f)
	{
		ToastPopup toastPopup = CreatePopup<ToastPopup>("Prefabs/GUI/Popup/Generic/ToastPopup");
		toastPopup.Initialize(title, body, onFinish, autoDismiss);
		return toastPopup;
	}

	public static ToastPopup SpawnArceeToast(string title, string body, Callback onFinish = null, float autoDismiss = 1.25f)
	{
		ToastPopup toastPopup = CreatePopup<ToastPopup>("Prefabs/GUI/Popup/Generic/ArceeToastPopup");
		toastPopup.Initialize(title, body, onFinish, autoDismiss);
		return toastPopup;
	}

	public static DialogPopup SpawnDialog(string title, string body, KeyValuePair<string, Callback> button1, Callback onFinish = null, bool cancelable = false, int buttonwidthincrease = 0, int fontSize = 52)
	{
		DialogPopup dialogPopup = CreatePopup<DialogPopup>("Prefabs/GUI/Popup/Generic/DialogPopup");
		dialogPopup.Initialize(title, body, button1, onFinish, cancelable, buttonwidthincrease, fontSize);
		return dialogPopup;
	}

	public static NotEnoughCyvavelPopup SpawnNotEnoughCyvavelPopup(string title, string body, KeyValuePair<string, Callback> button1, Callback onFinish = null, bool cancelable = false, int buttonwidthincrease = 0)
	{
		NotEnoughCyvavelPopup notEnoughCyvavelPopup = CreatePopup<NotEnoughCyvavelPopup>("Prefabs/GUI/Popup/NotEnoughCyvavelPopup");
		notEnoughCyvavelPopup.Initialize(title, body, button1, onFinish, cancelable, buttonwidthincrease);
		return notEnoughCyvavelPopup;
	}

	public static DialogPopup SpawnImageDialog(string title, string body, Sprite image, KeyValuePair<string, Callback> button1, Callback onFinish = null, bool cancelable = false)
	{
		if (image == null)
		{
			// Only logs a warning; the dialog is still created and receives the null image.
			Debug.LogWarning("SpawnImageDialog() called when image == null!");
		}
		DialogPopupWithImage dialogPopupWithImage = CreatePopup<DialogPopupWithImage>("Prefabs/GUI/Popup/Generic/DialogPopupWithImage");
		dialogPopupWithImage.Initialize(title, body, image, button1, onFinish, cancelable);
		return dialogPopupWithImage;
	}

	public static SpeedRepairsPopup SpawnSpeedRepairsPopup(ShooterData shooterData, ShooterInstance instance, Callback repairsComplete = null)
	{
		SpeedRepairsPopup speedRepairsPopup = CreatePopup<SpeedRepairsPopup>("Prefabs/GUI/Popup/SpeedRepairsPopup");
		speedRepairsPopup.Initialize(shooterData, instance, repairsComplete);
		return speedRepairsPopup;
	}

	public static RepairsCompletePopup SpawnRepairsCompletePopup(ShooterData shooterData, Callback repairsComplete = null)
	{
		RepairsCompletePopup repairsCompletePopup = CreatePopup<RepairsCompletePopup>("Prefabs/GUI/Popup/RepairsCompletePopup");
		repairsCompletePopup.Initialize(shooterData, repairsComplete);
		return repairsCompletePopup;
	}

	public static BuyGachaPopup SpawnBuyGachaPopup(string shooterID)
	{
		BuyGachaPopup buyGachaPopup = CreatePopup<BuyGachaPopup>("Prefabs/GUI/Popup/BuyGachaPopup");
		buyGachaPopup.Initialize(shooterID);
		return buyGachaPopup;
	}

	public static ConfirmPopup SpawnConfirm(string title, KeyValuePair<string, Callback> approve, KeyValuePair<string, Callback> deny, Callback onFinish = null, bool swapButtons = false)
	{
		ConfirmPopup confirmPopup = CreatePopup<ConfirmPopup>("Prefabs/GUI/Popup/Generic/ConfirmPopup");
		confirmPopup.Initialize(title, null, approve, deny, onFinish, false, swapButtons);
		return confirmPopup;
	}

	public static ConfirmPopup SpawnArceeConfirm(string body, KeyValuePair<string, Callback> approve, KeyValuePair<string, Callback> deny, Callback onFinish = null, bool swapButtons = false)
	{
		ConfirmPopup confirmPopup = CreatePopup<ConfirmPopup>("Prefabs/GUI/Popup/Generic/ArceeConfirmPopup");
		confirmPopup.Initialize(null, body, approve, deny, onFinish, false, swapButtons);
		return confirmPopup;
	}

	public static ConfirmPopup SpawnAnimationConfirm(string title, string body, KeyValuePair<string, Callback> approve, KeyValuePair<string, Callback> deny, Callback onFinish = null, bool swapButtons = false)
	{
		ConfirmPopup confirmPopup = CreatePopup<ConfirmPopup>("Prefabs/GUI/Popup/Generic/AnimationConfirmPopup");
		confirmPopup.Initialize(title, body, approve, deny, onFinish, false, swapButtons);
		return confirmPopup;
	}

	public static ConfirmPopup SpawnArceeMessageConfirm(string title, string message, KeyValuePair<string, Callback> approve, KeyValuePair<string, Callback> deny, Callback onFinish = null, bool dontCallOnFinishIfButtonSelected = false, bool swapButtons = false)
	{
		ConfirmPopup popup = CreatePopup<ConfirmPopup>("Prefabs/GUI/Popup/Generic/ArceeMessageConfirmPopup");
		// The wrapper reads popup.ButtonPressed when the popup finishes, so onFinish runs only if
		// that flag is false then. The captured popup local is assigned before the delegate can
		// run.
		if (dontCallOnFinishIfButtonSelected)
		{
			Callback onFinish2 = delegate
			{
				if (!popup.ButtonPressed && onFinish != null)
				{
					onFinish();
				}
			};
			popup.Initialize(title, message, approve, deny, onFinish2, false, swapButtons);
		}
		else
		{
			popup.Initialize(title, message, approve, deny, onFinish, false, swapButtons);
		}
		return popup;
	}

	public static ConfirmPopup SpawnArceeAltMessageConfirm(string title, string message, KeyValuePair<string, Callback> approve, KeyValuePair<string, Callback> deny, Callback onFinish = null, bool dontCallOnFinishIfButtonSelected = false)
	{
		ConfirmPopup popup = CreatePopup<ConfirmPopup>("Prefabs/GUI/Popup/Generic/ArceeAltMessageConfirmPopup");
		// Wraps onFinish the same way as the method above, but the buttons are never swapped.
		if (dontCallOnFinishIfButtonSelected)
		{
			Callback onFinish2 = delegate
			{
				if (!popup.ButtonPressed && onFinish != null)
				{
					onFinish();
				}
			};
			popup.Initialize(title, message, approve, deny, onFinish2, false, false);
		}
		else
		{
			popup.Initialize(title, message, approve, deny, onFinish, false, false);
		}
		return popup;
	}

	public static ShooterCapturePopup SpawnShooterCapturePopup(Callback cancelCB = null, Callback confirmCB = null)
	{
		ShooterCapturePopup shooterCapturePopup = CreatePopup<ShooterCapturePopup>("Prefabs/GUI/Popup/ShooterCapturePopup");
		shooterCapturePopup.Initialize(cancelCB, confirmCB);
		return shooterCapturePopup;
	}

	public static AllInWarningPopup SpawnAllInWarningPopup(CostType costType, Callback cancelCB = null, Callback confirmCB = null)
	{
		AllInWarningPopup allInWarningPopup = CreatePopup<AllInWarningPopup>("Prefabs/GUI/Popup/AllInWarningPopup");
		allInWarningPopup.Initialize(costType, cancelCB, confirmCB);
		return allInWarningPopup;
	}

	public static BonusPopup SpawnBonusPopup(string title, string body, uint rewardAmount, KeyValuePair<string, Callback> approve, Callback onFinish = null, bool cubeReward = false, bool isFacebookBonus = false)
	{
		BonusPopup bonusPopup = CreatePopup<BonusPopup>("Prefabs/GUI/Popup/Generic/BonusPopup");
		bonusPopup.Initialize(title, body, rewardAmount, approve, onFinish, false, cubeReward, isFacebookBonus);
		return bonusPopup;
	}

	public static FreeShooterPopup SpawnFreeShooterPopup()
	{
		FreeShooterPopup freeShooterPopup = CreatePopup<FreeShooterPopup>("Prefabs/GUI/Popup/FreeShooterPopup");
		freeShooterPopup.Initialize();
		return freeShooterPopup;
	}

	public static DarbleRewardPopup SpawnDarbleReward(string title, string body, uint prize, Callback onFinish = null)
	{
		DarbleRewardPopup darbleRewardPopup = CreatePopup<DarbleRewardPopup>("Prefabs/GUI/Popup/DarbleRewardPopup");
		darbleRewardPopup.Initialize(title, body, prize, onFinish);
		return darbleRewardPopup;
	}

	public static CollectionCompletedPopup SpawnCollectionCompletedPopup(CollectionData collectionData)
	{
		CollectionCompletedPopup collectionCompletedPopup = CreatePopup<CollectionCompletedPopup>("Prefabs/GUI/Popup/CollectionCompletedPopup");
		collectionCompletedPopup.Initialize(collectionData);
		return collectionCompletedPopup;
	}

	public static RecoveryPopup SpawnRecovery(Callback<bool> cb)
	{
		RecoveryPopup recoveryPopup = CreatePopup<RecoveryPopup>("Prefabs/GUI/Popup/RecoveryPopup");
		recoveryPopup.Initialize(cb);
		return recoveryPopup;
	}

	public static ErrorPopup SpawnError(string body, Callback onFinish = null, float autoDismiss = 2f, string errorCode = null)
	{
		ErrorPopup errorPopup = CreatePopup<ErrorPopup>("Prefabs/GUI/Popup/Generic/ErrorPopup");
		errorPopup.Initialize(body, onFinish, autoDismiss, errorCode);
		return errorPopup;
	}

	public static ErrorPopup SpawnDiskFullError(string errorCode, bool recoverable = false, Callback onFinish = null)
	{
		ErrorPopup errorPopup = CreatePopup<ErrorPopup>("Prefabs/GUI/Popup/Generic/ErrorPopup");
		// Passes an autoDismiss of 2 seconds when the error is recoverable and 0 otherwise. A
		// popup that is not recoverable gets CanClose and CanDismiss set to false and no cancel
		// button, so only a direct Close call such as ForceClosePopup removes it.
		errorPopup.Initialize("diskFull", onFinish, recoverable ? 2f : 0f, errorCode);
		errorPopup.SetCancelButton(false);
		errorPopup.CanClose = recoverable;
		errorPopup.CanDismiss = recoverable;
		return errorPopup;
	}

	public static StartPopup SpawnStartPopup(JSONObject startPopupJSON)
	{
		StartPopup startPopup = CreatePopup<StartPopup>("Prefabs/GUI/Popup/Generic/StartPopup");
		// Reads popupType, title, text, image and actionInfo as string fields of the JSON object.
		startPopup.Initialize(startPopupJSON.GetField("popupType").str, startPopupJSON.GetField("title").str, startPopupJSON.GetField("text").str, startPopupJSON.GetField("image").str, startPopupJSON.GetField("actionInfo").str);
		return startPopup;
	}

	public static T CreatePopup<T>() where T : PopupBase
	{
		// For example, CreatePopup<FriendQuestPopup>() loads "Prefabs/GUI/Popup/FriendQuestPopup".
		return CreatePopup<T>("Prefabs/GUI/Popup/" + typeof(T).Name);
	}

	public static T CreatePopup<T>(string prefabPath) where T : PopupBase
	{
		return CreatePopup<T>(Resources.Load<GameObject>(prefabPath));
	}

	public static T CreatePopup<T>(GameObject prefab) where T : PopupBase
	{
		// Deactivating the prefab first makes the instance start inactive, so nothing shows before
		// ShowPopup and the ink delay reveal it.
		prefab.SetActive(false);
		GameObject gameObject = NGUITools.AddChild(Singleton<PopupManager>.Instance._gameobject, prefab);
		if (gameObject == null)
		{
			Debug.LogError("Error creating popup of type " + typeof(T).Name + " from prefab \"" + prefab.name + "\"");
			return (T)null;
		}
		NGUITools.UpdateWidgetCollider(gameObject);
		T component = gameObject.GetComponent<T>();
		if (component == null)
		{
			Debug.LogError("Popup instance created from prefab \"" + prefab.name + "\" did not have script of type " + typeof(T).Name);
			UnityEngine.Object.Destroy(gameObject);
			return (T)null;
		}
		// The component is returned whether it was shown, queued or held by Suppress. Callers
		// initialize it after this returns, before the 0.4 second ink delay ends.
		Singleton<PopupManager>.Instance.ShowPopup(component);
		return component;
	}

	public static void SuppressPopups(bool suppressed)
	{
		Suppress = suppressed;
		// Turning suppression on only sets the flag; a popup that is already visible stays up.
		if (Suppress || !Singleton<PopupManager>.IsAwake)
		{
			return;
		}
		if (Singleton<PopupManager>.Instance.mActivePopup != null)
		{
			PopupBase popup = Singleton<PopupManager>.Instance.mActivePopup;
			Singleton<PopupManager>.Instance.mActivePopup = null;
			Singleton<PopupManager>.Instance.ShowPopup(popup);
		}
		else
		{
			Singleton<PopupManager>.Instance.ShowNext();
		}
	}

	private PopupBase mActivePopup = null;

	private Queue<PopupBase> mPopupQueue = new Queue<PopupBase>();

	/// <summary>
	/// Closes every queued popup immediately, which runs their onFinish callbacks; the active popup
	/// is not closed. With destroyInstance, ShowNext then forgets the active popup and, since the
	/// queue is empty, destroys this manager unless popups are suppressed.
	/// </summary>
	public void ClearQueue(bool destroyInstance = true)
	{
		foreach (PopupBase item in mPopupQueue)
		{
			if (item != null)
			{
				item.Close(true);
			}
		}
		mPopupQueue.Clear();
		if (destroyInstance)
		{
			ShowNext();
		}
	}

	public bool HasActivePopup()
	{
		return mActivePopup != null;
	}

	/// <summary>
	/// Honors CanDismiss and plays the animated close; ForceClosePopup below ignores CanDismiss.
	/// </summary>
	public void DismissPopup()
	{
		if (mActivePopup != null && mActivePopup.CanDismiss)
		{
			mActivePopup.Close();
		}
	}

	public void ForceClosePopup()
	{
		if (mActivePopup != null)
		{
			mActivePopup.Close();
		}
	}

	private void ShowPopup(PopupBase popup)
	{
		if (popup != null)
		{
			// Uses Unity's object test, so a destroyed popup still held in mActivePopup counts as
			// none.
			if (!mActivePopup)
			{
				// Under Suppress the popup still becomes active, but it stays hidden and gets no
				// OnDestroyDelegate until SuppressPopups(false) shows it.
				mActivePopup = popup;
				if (!Suppress)
				{
					SoundManager.PlaySound(SoundManager.Sound.Popup, 1f, false);
					popup.EnableInk();
					// Chains the queue, so destroying this popup shows the next one.
					popup.OnDestroyDelegate = ShowNext;
				}
				else
				{
					Debug.LogWarning("Popups are suppressed and " + popup.GetType().Name + " won't show until popups are unsuppressed");
				}
			}
			else
			{
				mPopupQueue.Enqueue(popup);
			}
		}
		else
		{
			// A queued popup that was destroyed while waiting compares equal to null here, so it
			// is skipped and the next one is tried.
			ShowNext();
		}
	}

	private void ShowNext()
	{
		// Returns before clearing mActivePopup. SuppressPopups(false) later passes that destroyed
		// popup to ShowPopup, which treats it as null and moves on to ShowNext.
		if (Suppress)
		{
			Debug.LogWarning("Popups are suppressed and the next popup won't show until popups are unsuppressed");
			return;
		}
		mActivePopup = null;
		if (mPopupQueue.Count > 0)
		{
			ShowPopup(mPopupQueue.Dequeue());
		}
		else
		{
			// With nothing left to show, the manager destroys its own object.
			UnityEngine.Object.Destroy(_gameobject);
		}
	}

	private void Start()
	{
		// Keeps the manager, and the popups parented under it, across scene loads.
		UnityEngine.Object.DontDestroyOnLoad(this);
	}
}
