/*
 * Plays a penalty effect with a rising label, an optional glow, a sound, a red screen flash and a
 * short camera shake, then destroys itself. Play clones the scene objects named PenaltyLabel and,
 * for non-empty text, PenaltyGlow, then starts four coroutines. Timer, Flash and Shake each raise
 * their flag before their first yield. WaitAndDie, started last, polls those flags and destroys
 * the label clone and this object once all three are false.
 */
using System.Collections;
using UnityEngine;

public class TimePenalty : MonoBehaviour
{
    private bool m_Flash;
    private bool m_Timer;
    private bool m_Shake;

    private float m_Alpha = 0.0f;

    private TweenPosition m_PositionTween;
    private UILabel m_PenaltyLabel;
    private UI2DSprite m_PenaltyGlow;

    public void Play(string label)
    {
        if (label != null && label.Length > 0)
        {
            GameObject glowPrefab = GameObject.Find("PenaltyGlow");
            m_PenaltyGlow = GameObject.Instantiate(glowPrefab).GetComponent<UI2DSprite>();
            m_PenaltyGlow.transform.position = Vector3.zero;
        }

        GameObject prefab = GameObject.Find("PenaltyLabel");
        m_PenaltyLabel = GameObject.Instantiate(prefab).GetComponent<UILabel>();
        m_PenaltyLabel.transform.position = Vector3.zero;

        m_PositionTween = m_PenaltyLabel.GetComponent<TweenPosition>();
        m_PositionTween.from = Vector3.zero;
        // The label tween rises from the origin to 350 units above it.
        m_PositionTween.to = m_PositionTween.from + new Vector3(0, 350, 0);

        SoundManager.PlaySound(SoundManager.Sound.Penalty, 1);
        StartCoroutine(Timer(label));
        StartCoroutine(Flash());
        StartCoroutine(Shake());
        StartCoroutine(WaitAndDie());
    }

    IEnumerator Flash()
    {
        float maxAlpha = 0.61f;
        float growthRate = 0.05f;

        bool up = true;

        m_Flash = true;

        while (m_Flash)
        {
            // Alpha rises 0.05 per frame and clamps at 0.61 on the thirteenth frame, then falls,
            // ending near -0.04 after thirteen more frames, about 26 frames in all.
            m_Alpha += up ? growthRate : -growthRate;
            if (up && m_Alpha >= maxAlpha)
            {
                m_Alpha = maxAlpha;
                up = false;
            }
            else if(!up && m_Alpha <= 0.0f)
            {
                m_Flash = false;
            }
            yield return null;
        }
    }

    IEnumerator Shake()
    {
        m_Shake = true;

        Camera flyCam = CPlayField.Instance.FlyCamera;
        Vector3 baseRot = flyCam.transform.eulerAngles;

        float duration = 0.3f;
        // 0.3 / 0.01 gives 30 steps; elapsed counts nominal intervals and each wait lasts at least
        // a frame, so the shake can run longer than 0.3 seconds.
        float interval = 0.01f;

        float elapsed = 0;

        while (elapsed < duration)
        {
            // Random tilt of up to 0.5 degrees on x and z around the rotation captured at the
            // start, which is restored afterwards.
            flyCam.transform.eulerAngles = baseRot + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0, UnityEngine.Random.Range(-0.5f, 0.5f));
            elapsed += interval;

            yield return new WaitForSeconds(interval);
        }

        flyCam.transform.eulerAngles = baseRot;
        m_Shake = false;
    }

    IEnumerator Timer(string label)
    {
        m_Timer = true;

        m_PenaltyLabel.text = label;
        m_PenaltyLabel.GetComponent<TweenAlpha>().PlayForward();
        if (m_PenaltyGlow != null)
        {
            m_PenaltyGlow.GetComponent<TweenAlpha>().PlayForward();
        }
        m_PositionTween.PlayForward();

        // The flag stays raised for the position tween's duration, as long as the label rises.
        yield return new WaitForSeconds(m_PositionTween.duration);

        m_Timer = false;
    }

    IEnumerator WaitAndDie()
    {
        while(m_Flash || m_Shake || m_Timer)
        {
            yield return null;
        }

        Destroy(m_PenaltyLabel.gameObject);
        Destroy(gameObject);
    }

    void OnGUI()
    {
        if (m_Flash)
        {
            // A 1x1 texture tinted red with the current flash alpha fills the whole screen as the
            // area background.
            Texture2D tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, new Color(0.98039216f, 0, 0.02745098f, m_Alpha));
            tex.Apply();

            GUIStyle gs = new GUIStyle();
            gs.normal.background = tex;
            GUILayout.BeginArea(
                new Rect(0, 0, Screen.width, Screen.height),
                gs);
            GUILayout.EndArea();
        }
    }
}
