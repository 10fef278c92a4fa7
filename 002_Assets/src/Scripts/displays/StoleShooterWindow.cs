/*
 * Loads a shooter model asynchronously and shows it in the UI through a camera that renders into a
 * texture, then runs a timed reveal. Initialize starts the load. Its callback places and hides the
 * model and plays its transform, whose completion starts WaitAndOpen. That coroutine reveals the
 * model, turns on the victory animation and plays the reverse transform, whose completion starts
 * WaitAndDestroy. WaitAndDestroy calls the optional finish callback and destroys this window.
 */
using System.Collections;
using UnityEngine;

public class StoleShooterWindow : MonoBehaviour
{
	public float StartupDelay = 3.0f;
	public Transform ModelRoot;
	public Camera ModelCamera;
	public UITexture ModelRenderer;
	public Animator VictoryAnim;
	public Vector3 ModelScale = new Vector3(1,1,1);

	private OpenShooterController m_ShooterModel;

	private ShooterData m_Shooter;
	private Callback m_OnFinish;
	
	public void Initialize(ShooterData shooter, Callback onFinish = null)
	{
		m_Shooter = shooter;
		m_OnFinish = onFinish;

		// Kept hidden until WaitAndOpen turns it on, after the model has been revealed.
		VictoryAnim.gameObject.SetActive(false);

		ShooterLoader.LoadShooterAsync(m_Shooter, new Callback<GameObject>( model =>
			{
				m_ShooterModel = model.GetComponent<OpenShooterController>();
				NGUITools.SetLayer(m_ShooterModel._gameobject, ModelRoot.gameObject.layer);
				
				Transform modelTransform = m_ShooterModel.GetCachedComponent<Transform>();
				modelTransform.parent = ModelRoot;
				modelTransform.localScale = ModelScale;
				modelTransform.localPosition = m_ShooterModel.GetComponent<ShooterStagingInfo>().PopupOffset;
				modelTransform.localRotation = Quaternion.identity;

				// The screen-sized render texture is created only when the camera has none, so a
				// later Initialize reuses the existing one.
				if(ModelCamera.targetTexture == null)
				{
					ModelCamera.targetTexture = new RenderTexture(Screen.width, Screen.height, 4);
				}

				ModelRenderer.mainTexture = ModelCamera.targetTexture;
				m_ShooterModel.ShowModel(false);
				m_ShooterModel.PlayTransform( new Callback (() =>
					{
						StartCoroutine(WaitAndOpen());
					}
				), false);
			}
		), null, 0.5f);
	}

	private IEnumerator WaitAndOpen()
	{
		yield return new WaitForSeconds(0.25f);
		
		m_ShooterModel.ShowModel(true);
		
		yield return new WaitForSeconds(0.5f);
		
		VictoryAnim.gameObject.SetActive(true);
		VictoryAnim.enabled = true;
		
		m_ShooterModel.PlayReverseTransform( new Callback (() =>
			{
				StartCoroutine(WaitAndDestroy());
			}
		));
	}

	private IEnumerator WaitAndDestroy()
	{
		yield return new WaitForSeconds(2.0f);

		if(m_OnFinish != null)
		{
			m_OnFinish();
		}

		// Runs after the callback, so the callback still runs while this window exists.
		Destroy(gameObject);
	}
}
