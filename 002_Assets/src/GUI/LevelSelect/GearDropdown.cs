using UnityEngine;

/// <summary>
/// Drop-down menu for the settings gear icon.
/// </summary>
public class SettingsDropdown : CBaseComponent
{
	public UIEventTrigger BackendButton;
	public UIEventTrigger PachinkoButton;
	public UIEventTrigger SoundButton;
	public UI2DSprite SoundOnSprite;
	public UIEventTrigger MusicButton;
	public UI2DSprite MusicOffSprite;
	public UIEventTrigger SettingsButton;

	#region Unity

	/// <summary>
	/// Awake this instance.
	/// Set the button sprite based on the
	/// currenst sound/music volume.
	/// Compress the size of the tween accordingly.
	/// </summary>
	void Awake()
	{
		SoundOnSprite.enabled = !SoundManager.SoundMuted;
		MusicOffSprite.enabled = SoundManager.MusicMuted;

		BackendButton.gameObject.SetActive(false);
		// Each hidden row shrinks the open-height tween by 120, so with both rows hidden it ends
		// 240 below its authored value. Awake runs once, so the reduction is not repeated.
		this.GetCachedComponent<TweenHeight>().to -= 120;

		PachinkoButton.gameObject.SetActive(false);
		this.GetCachedComponent<TweenHeight>().to -= 120;

		// Reposition after the rows are deactivated so the remaining buttons close the gaps they
		// left.
		UIGrid grid = GetComponentInChildren<UIGrid>();
		if (grid != null)
			grid.Reposition();
	}

	#endregion

	#region Event Handlers

	public void OnBackendPressed()
	{

		if (DeviceBackendManager.IsInitialized)
		{
			DeviceBackendManager.ShowLeaderboards();
		}
		else
		{
			// Leaderboards open only if initialization reports success; a failed result does
			// nothing.
			DeviceBackendManager.Initialize((bool result) =>
			{
				if (result)
				{
					DeviceBackendManager.ShowLeaderboards();
				}
			});
		}
	}

	public void OnSoundPressed()
	{
		SoundManager.ToggleSoundVolume();
		SoundOnSprite.enabled = !SoundManager.SoundMuted;
	}

	public void OnMusicPressed()
	{
		SoundManager.ToggleMusicVolume();
		MusicOffSprite.enabled = SoundManager.MusicMuted;
	}

	public void OnSettingsPressed()
	{
		LevelTransitionManager.Instance.LoadSceneNoFade("Settings",true);
	}

	#endregion
}
