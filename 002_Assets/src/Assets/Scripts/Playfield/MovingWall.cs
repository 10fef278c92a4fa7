/*
 * Slides its first child back and forth between the parent's position and Offset, along the
 * parent's local axes, and marks the child for network playfield sync. Only the editor,
 * single-player or the network master moves it.
 */
using UnityEngine;

public class MovingWall : CBaseComponent
{
	public Vector3 Offset;
	public float Speed = 1.0f;

	private Transform m_Child;
	private bool m_Running;
	private float m_StartTime;
	private float m_Progress;
	private NetworkRigidbody m_NRB;

	private void Start()
	{
		m_Child = transform.GetChild( 0 );
		m_StartTime = Time.time;
		m_Running = true;
		m_NRB = m_Child.gameObject.AddComponent<NetworkRigidbody>();
		m_NRB.PlayfieldType = true;
	}

	private void FixedUpdate()
	{
		if( m_Running )
		{
			if( StandaloneEditor.EditorTools.IsInEditor() ||
				!GameManager.Instance.isMultiplayer() ||
				( NetworkRigidbodyManager.Instance != null && NetworkRigidbodyManager.Instance.Master ) )
			{
				m_Progress += ( Time.time - m_StartTime ) * Speed;
				// With Speed 1, progress grows one per second, so each leg takes a second;
				// progress 1.5 maps to 0.5, halfway back.
				m_Child.position = transform.position + transform.TransformDirection( Vector3.Lerp( Vector3.zero, Offset, Mathf.PingPong( m_Progress, 1f ) ) );
				m_StartTime = Time.time;
				m_NRB.NeedsPlayfieldSync = true;
			}
		}
	}
}
