/*
 * Plays the click sound on press at most once per Delay seconds. Presses during that window are
 * ignored until EnablePress resets the flag.
 */
using UnityEngine;

public class PressSound : MonoBehaviour
{
    public float Delay = 1.0f;
    private bool m_PressEnabled = true;

    private void OnPress()
    {
        if (m_PressEnabled)
        {
            SoundManager.PlaySound(SoundManager.Sound.ButtonClick);
            m_PressEnabled = false;
            Invoke("EnablePress", Delay);
        }
    }

    private void EnablePress()
    {
        m_PressEnabled = true;
    }
}
