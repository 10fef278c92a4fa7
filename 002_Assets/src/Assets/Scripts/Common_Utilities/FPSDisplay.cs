/*
 * Keeps a static frames-per-second value that any code can read through FPS. Update sums timeScale
 * / deltaTime each frame and publishes the average once every UpdateInterval seconds.
 */
using UnityEngine;

/// <summary>
/// FPS display.
/// </summary>
public class FPSDisplay : MonoBehaviour
{
  public static float FPS { get; private set; }

  public Color HighColor      = Color.green;
  public Color MediumColor    = Color.yellow;
  public Color LowColor       = Color.red;
  public float UpdateInterval = 0.5f;

  private float m_AccumFPS      = 0.0f;
  private int   m_FrameCount    = 0;
  private float m_IntervalTime  = 0.0f;

  private void Start()
  {
    DontDestroyOnLoad(gameObject);
    m_IntervalTime = UpdateInterval;
  }

  private void Update()
  {
    m_IntervalTime -= Time.deltaTime;
    // Dividing timeScale by the scaled deltaTime gives the unscaled frame rate. For example, 25
    // frames at 0.02 s each fill a 0.5 s interval, and each adds 50, so FPS becomes 1250 / 25 =
    // 50.
    m_AccumFPS     += Time.timeScale / Time.deltaTime;
    ++m_FrameCount;

    if (m_IntervalTime <= 0)
    {
      FPS = m_AccumFPS / m_FrameCount;
      m_IntervalTime = UpdateInterval;
      m_AccumFPS     = 0.0f;
      m_FrameCount   = 0;
    }
  }
}
