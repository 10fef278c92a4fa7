/*
 * Shows a given sprite on the assigned UI2DSprite when initialized.
 */
using UnityEngine;

public class LoseShooterUIAnim : MonoBehaviour
{
	public UI2DSprite ShooterSprite;

	public void Initialize(Sprite sprite)
	{
		ShooterSprite.sprite2D = sprite;
	}
}
