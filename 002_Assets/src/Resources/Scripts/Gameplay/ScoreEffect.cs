/*
 * Shows a floating "+value" text that drifts along +Z, fades and destroys itself after m_Lifetime
 * seconds. Initialize must run before the first Update.
 */
using UnityEngine;

public class ScoreEffect : CBaseComponent
{
    private TextMesh m_TextMesh;

    private Vector3 m_Move = Vector3.forward;
    
    private float m_Speed = 2f;
    private float m_Lifetime = 1f;
    private float m_AlphaStep = 0.02f;

    public void Initialize(int value)
    {
        m_TextMesh = GetCachedComponent<TextMesh>();
        m_TextMesh.text = "+" + value;
    }

    private void Update()
    {
        transform.position += m_Move*m_Speed*Time.deltaTime;
        
        var color = m_TextMesh.color;
        // Alpha drops by a fixed step per frame rather than per second, so the fade rate depends
        // on the frame rate.
        color.a -= m_AlphaStep;
        m_TextMesh.color = color;
        
        m_Lifetime -= Time.deltaTime;
        
        if (m_Lifetime <= 0f)
        {
            Destroy(gameObject);
        }
    }
}
