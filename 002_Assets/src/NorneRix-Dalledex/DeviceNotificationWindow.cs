/*
 * Loads and instantiates a window prefab; closing plays its alpha tween backward and then destroys
 * the window.
 */
using System;
using UnityEngine;

public class DeviceNotificationWindow : CBaseComponent
{
	public static void Open()
	{
		string path = "Prefabs/GUI/DeviceNotificationWindow";
		UnityEngine.Object prefab = Resources.Load<UnityEngine.Object>(path);
		if (prefab == null)
		{
			Debug.LogError("No prefab found at " + path);
			return;
		}
		UnityEngine.Object.Instantiate(prefab);
	}

	public void Close()
	{
		// The destroy waits for the reverse tween to finish, so the fade-out is seen first.
		this.AlphaTween.SetOnFinished(delegate
		{
			UnityEngine.Object.Destroy(this._gameobject);
		});
		this.AlphaTween.PlayReverse();
	}

	public TweenAlpha AlphaTween;
}
