/*
 * Shows a level-up popup: Initialize activates its object, sets the static Instance, starts the
 * level-up sound and raises OnLevelUp. DestroyPopup runs the stored finish callback, destroys the
 * object and clears Instance.
 */
using UnityEngine;

using System.Collections.Generic;


public class LevelUpPopup : CBaseComponent
{
    public static LevelUpPopup Instance = null;
    public delegate void LevelUp();
    public static event LevelUp OnLevelUp;

    public delegate void ShooterUnlocked();
    public static event ShooterUnlocked OnShooterUnlockedOpen;

    private Callback mOnFinish;
    private readonly List<string> mUnlockedIDs = new List<string>(3);

    public void Initialize(uint level, Callback onFinish = null)
    {
        Instance = this;
        _gameobject.SetActive(true);

        CoroutineSlave.Begin(StopAndPlayMusic());

        if (OnLevelUp != null)
        {
            OnLevelUp();
        }

        mOnFinish = onFinish;
    }

    public void DestroyPopup()
    {
        // The callback runs before the object is destroyed and Instance is cleared, so it can
        // still reach this popup through Instance.
        if (mOnFinish != null)
            mOnFinish();
        Object.Destroy(_gameobject);
        Instance = null;
    }

    private System.Collections.IEnumerator StopAndPlayMusic()
    {
        // Music pauses for two seconds while the level-up sound plays, then resumes.
        SoundManager.PauseMusic();
        SoundManager.PlaySound(SoundManager.Sound.LevelUp);
        yield return new WaitForSeconds(2.0f);
        SoundManager.ResumeMusic();
    }
}
