/*
 * Fades a white full-screen overlay in once CameraTrack reports the camera in place. After the
 * fade, it switches the fly camera to orthographic, shows the "2DObstacles" layer again and raises
 * OnOrthify. Start hides that layer and subscribes, EnableFlash starts the fade, Update advances
 * it and OnGUI draws it while the game isn't over.
 */
using UnityEngine;

public class Orthify : MonoBehaviour
{
	public static event Callback OnOrthify;

	private bool m_Flash;
	private float m_Alpha;
	private Camera m_FlyCam;

	private void Start()
	{
		m_FlyCam = CPlayField.Instance.FlyCamera;
		m_FlyCam.cullingMask &= ~( 1 << LayerMask.NameToLayer( "2DObstacles" ) );
		CameraTrack.InPlaceEvent += EnableFlash;
	}

	private void Update()
	{
		if( m_Flash )
		{
			// Alpha climbs 0.066 per frame, so reaching 2.0 takes 31 frames.
			m_Alpha += 0.066f;
			if( m_Alpha >= 2.0f )
			{
				m_Flash = false;
				m_FlyCam.orthographic = true;
				CPlayField.Instance.FlyCamera.orthographic = true;
				m_FlyCam.cullingMask |= 1 << LayerMask.NameToLayer( "2DObstacles" );
				if( OnOrthify != null )
				{
					OnOrthify();
				}
			}
		}
	}

	private void OnGUI()
	{
		if( m_Flash && !GameManager.Instance.GameOver() )
		{
			Texture2D texture = new Texture2D( 1, 1 );
			texture.SetPixel( 0, 0, new Color( 1.0f, 1.0f, 1.0f, m_Alpha ) );
			texture.Apply();
			GUIStyle style = new GUIStyle();
			style.normal.background = texture;
			GUILayout.BeginArea( new Rect( 0, 0, Screen.width, Screen.height ), style );
			GUILayout.EndArea();
		}
	}

	public void EnableFlash()
	{
		// Unsubscribing here makes the flash start only once.
		CameraTrack.InPlaceEvent -= EnableFlash;
		m_Flash = true;
	}
}
