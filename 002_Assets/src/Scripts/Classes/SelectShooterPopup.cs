/*
 * Stores an optional finish callback from Initialize; vCloseMenu runs it, if one was given, and
 * then asks MiscPopupManager to close the shooter-select menu.
 */
using UnityEngine;

public class ShooterSelectPopup : MonoBehaviour
{
    public UIGrid			BackupShooterGrid;
    public UI2DSprite		FirstBackupShooter;
	public UI2DSprite		FirstBackupShooterSpecial;
	public UI2DSprite		SecondBackupShooter;
	public UI2DSprite		SecondBackupShooterSpecial;
	private Callback		onFinished;

	public void Initialize (Callback onFinish = null)
	{
		this.onFinished = onFinish;
	}

    public void vCloseMenu()
	{
		if (this.onFinished != null)
			this.onFinished ();
		Singleton<MiscPopupManager>.Instance.closeShooterSelect();
	}
}
