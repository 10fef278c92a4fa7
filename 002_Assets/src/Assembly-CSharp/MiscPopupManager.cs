/*
 * Shows one ShooterSelectPopup outside the PopupManager queue, hidden behind a WasinkCamera
 * instance for 0.4 seconds. showShooterSelect builds both, WasinkFinishedStart reveals the popup
 * and removes the camera, and closeShooterSelect or DestroyPopup tear down the popup, the camera
 * and this manager's own object.
 */
using System;
using UnityEngine;

[Prefab("Prefabs/GUI/Popup/MiscPopupManager")]
public class MiscPopupManager : Singleton<MiscPopupManager>
{
	private GameObject mWasink;

	public ShooterSelectPopup shooterPop { get; private set; }

	public void showShooterSelect()
	{
		// A call made while either object still exists does nothing.
		if (shooterPop == null && mWasink == null)
		{
			GameObject popupPrefab = Resources.Load("Prefabs/GUI/Popup/ShooterSelectPopup") as GameObject;
			GameObject popup = NGUITools.AddChild(Singleton<MiscPopupManager>.Instance.gameObject, popupPrefab);
			NGUITools.UpdateWidgetCollider(popup);
			shooterPop = popup.GetComponent<ShooterSelectPopup>();
			shooterPop.Initialize(null);
			shooterPop.transform.position = new Vector3(shooterPop.transform.position.x, shooterPop.transform.position.y + 0.2f, shooterPop.transform.position.z);
			GameObject wasinkPrefab = Resources.Load("Prefabs/GUI/Popup/WasinkCamera") as GameObject;
			mWasink = UnityEngine.Object.Instantiate(wasinkPrefab);
			// Stays hidden until WasinkFinishedStart runs 0.4 seconds later.
			shooterPop.gameObject.SetActive(false);
			Invoke("WasinkFinishedStart", 0.4f);
		}
	}

	public void closeShooterSelect()
	{
		if (shooterPop != null)
		{
			if (mWasink == null)
			{
				DestroyPopup();
			}
			else
			{
				// The camera is still up, so teardown waits the same 0.4 seconds that the reveal
				// uses.
				Invoke("DestroyPopup", 0.4f);
			}
		}
		else
		{
			DestroyPopup();
		}
	}

	private void WasinkFinishedStart()
	{
		shooterPop.gameObject.SetActive(true);
		UnityEngine.Object.Destroy(mWasink.gameObject);
		mWasink = null;
	}

	public void DestroyPopup()
	{
		if (shooterPop != null)
		{
			UnityEngine.Object.Destroy(shooterPop.gameObject);
		}
		shooterPop = null;
		if (mWasink != null)
		{
			UnityEngine.Object.Destroy(mWasink.gameObject);
			mWasink = null;
		}
		// The manager destroys itself as well, even when no popup was open.
		UnityEngine.Object.Destroy(gameObject);
	}
}
