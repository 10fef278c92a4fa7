/*
 * Plays the button-click sound each time NGUI clicks this object.
 */
using UnityEngine;

public class ClickSound : MonoBehaviour
{
    private void OnClick()
    {
        SoundManager.PlaySound(SoundManager.Sound.ButtonClick);
    }
}
