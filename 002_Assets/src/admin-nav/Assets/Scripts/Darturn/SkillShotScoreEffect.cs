/*
 * Shows a floating score that drifts forward, fades each frame, and destroys itself after one
 * second.
 */
using UnityEngine;

public class SkillShotScoreEffect : CBaseComponent
{
	private TextMesh m_TextMesh;
	private Renderer[] m_Renderers;
	private Vector3 m_Move = Vector3.forward;
	private float m_Speed = 2.0f;
	private float m_Lifetime = 1;
	private float m_AlphaStep = 0.02f;

	public void Initialize( uint value )
	{
		m_TextMesh = transform.FindChild( "Num" ).GetComponent<TextMesh>();
		m_TextMesh.text = value.ToString();
		// Initialize must run before the first Update, which walks m_Renderers.
		m_Renderers = GetComponentsInChildren<Renderer>();
	}

	void Update()
	{
		transform.position += m_Move * ( m_Speed * Time.deltaTime );

		foreach ( Renderer rend in m_Renderers )
		{
			Color col = rend.material.color;
			// Alpha drops 0.02 per frame, so fade speed follows frame rate.
			col.a -= m_AlphaStep;
			rend.material.color = col;
		}

		m_Lifetime -= Time.deltaTime;
		if ( m_Lifetime <= 0 )
		{
			Destroy( gameObject );
		}
	}
}
