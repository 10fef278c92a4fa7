/*
 * Renders a shooter model through a dedicated camera into a RenderTexture shown on an NGUI
 * UITexture. Initialize creates the texture once and then calls LoadShooterModel. That method
 * reuses a model already under OpenShooterParent, or loads the one named by ShooterItemID either
 * asynchronously or from a supplied ResourceRequest. InitModel then places the model and calls the
 * caller's callback. A static reference can be registered so other code reaches one shared
 * renderer across scene loads.
 */
using UnityEngine;

public class OpenShooterRender : MonoBehaviour
{
	public Camera RenderCamera;
	public UITexture RenderTexture;
	public Transform OpenShooterParent;
	public string ShooterItemID = string.Empty;
	public bool DestroyPrevious;
	public bool OverrideDefaultRotation;
	public bool OverrideDefaultScale;
	public bool DelayTextureAssign;
    public bool InitializeOnStart = true;
    public float StartingAnimDelay = .5f;
    public string StartingAnim = "Idle";
    public EventDelegate OnLoad;

    private RenderTexture CurRenderTex;
	private GameObject CurOpenModel;
	private OpenShooterController CurOpenController;
	private ShooterData CurShooterData;
	private bool LoadedFromChild;
	
	/// <summary>
	/// Set only through CreateStaticInstance, so Instance stays null until some code registers a
	/// renderer.
	/// </summary>
	private static OpenShooterRender StaticRef = null;
	public static OpenShooterRender Instance {
		get { return StaticRef; }
	}
	public static bool HasInstance {
		get { return (Instance != null); }
	}
	
	public GameObject GetOpenModel {
		get { return CurOpenModel; }
	}
	
	public OpenShooterController GetModelController {
		get { return CurOpenController; }
	}
	
	public static void CreateStaticInstance(OpenShooterRender render, bool dontdestroyonload)
	{
		if (render != null) {
			StaticRef = render;
			if (dontdestroyonload) {
				// The UITexture may sit under a different root, so that root object is kept alive
				// too.
				DontDestroyOnLoad(StaticRef.gameObject);
				if (StaticRef.RenderTexture != null) {
					Transform root = StaticRef.RenderTexture.transform.root;
					DontDestroyOnLoad(root.gameObject);
				}
			}
		}
	}
	
	public static void DestroyStaticInstance(bool destroyinstance)
	{
		if (HasInstance) {
			if (destroyinstance) {
				if (Instance.RenderTexture != null) {
					Transform root = Instance.RenderTexture.transform.root;
					Destroy(root.gameObject);
				}
				Destroy(Instance.gameObject);
			}
			// The reference is cleared whether or not the objects were destroyed.
			StaticRef = null;
		}
	}
	
	// Use this for initialization
	void Start ()
	{
        // Puts this object and its children on the RenderCamera layer.
        NGUITools.SetLayer(gameObject, LayerMask.NameToLayer("RenderCamera"));
		if (InitializeOnStart) Initialize();
	}
	
	public void Initialize(Callback oninit = null, ResourceRequest shooterLoaded = null)
	{
		LoadedFromChild = false;
		CurOpenController = null;

		if (RenderCamera != null && RenderTexture != null) {
			// Created only once, and repeat calls reuse it. After ClearRenderTexture drops the
			// reference, the next Initialize makes a new texture sized to the UITexture's current
			// width and height.
			if (CurRenderTex == null) {
				CurRenderTex = new RenderTexture(Mathf.RoundToInt(RenderTexture.width), Mathf.RoundToInt(RenderTexture.height), 8);
				CurRenderTex.antiAliasing = 1;
				CurRenderTex.useMipMap = false;
				CurRenderTex.generateMips = false;
				CurRenderTex.format = RenderTextureFormat.ARGB32;
				CurRenderTex.filterMode = FilterMode.Point;
				CurRenderTex.Create();
				RenderCamera.targetTexture = CurRenderTex;
				// With DelayTextureAssign set, the UITexture stays unchanged until
				// AssignRenderTexture is called.
				if (!DelayTextureAssign) RenderTexture.mainTexture = RenderCamera.targetTexture;
				RenderCamera.clearFlags = CameraClearFlags.Color;
			}
		} else {
			Debug.LogWarning("RenderCamera and/or RenderTexture fields are unassigned! Please assign them to render an open shooter to a texture");
		}
		// Loading runs even when the camera or texture is missing, so the model is still set up.
		LoadShooterModel(oninit, shooterLoaded);
	}

    public void AssignRenderTexture()
    {
        if (DelayTextureAssign)
        {
            if (RenderTexture != null && RenderCamera != null)
            {
                RenderTexture.mainTexture = RenderCamera.targetTexture;
            }
            else
            {
                Debug.LogWarning("OpenShooterRender::AssignRenderTexture -> RenderCamera and/or RenderTexture fields are unassigned! Please assign them to render an open shooter to a texture");
            }
        }
        else
        {
            Debug.LogWarning("OpenShooterRender::AssignRenderTexture -> DelayTextureAssign is false, meaning the render texture should have already been assigned!");
        }
    }

    public void ClearRenderTexture() {
        // Only the reference is dropped and the camera switched to depth-only clearing; the
        // UITexture keeps whatever texture it had.
        CurRenderTex = null;
        RenderCamera.targetTexture = null;
        RenderCamera.clearFlags = CameraClearFlags.Depth;
    }

    public void LoadShooterModel(Callback oninit = null, ResourceRequest shooterLoaded = null)
	{
		if (OpenShooterParent != null) {
			//clean out prior render open shooters
			if (OpenShooterParent.childCount > 0) {
				if (DestroyPrevious) {
					// Destroy is deferred to the end of the frame, so childCount and the child
					// indices stay stable while this loop runs.
					for (int i = 0; i < OpenShooterParent.childCount; i ++) {
						Destroy(OpenShooterParent.GetChild(i).gameObject);
					}
					CurShooterData = null;
					CurOpenModel = null;
				} else {
					//loaded hanging open shooter
					LoadedFromChild = true;
					// Without DestroyPrevious, the first existing child is adopted as the model,
					// and InitModel leaves its transform and layer as they are.
					CurOpenModel = OpenShooterParent.GetChild(0).gameObject;
				}
			}

			//load this render open shooter if it doesnt exist
			if (CurOpenModel == null) {
				LoadedFromChild = false;
				CurOpenController = null;
                CurShooterData = ShooterData.GetShooterFromID(ShooterItemID);
				if(CurShooterData != null)
				{
                    // Without a preloaded request the loader fetches the model asynchronously;
                    // both paths finish through InitModel and then OnLoad.
                    if (shooterLoaded == null)
                    {
                        ShooterLoader.LoadShooterAsync(CurShooterData, (result) =>
                        {
                            CurOpenModel = result;
                            InitModel(oninit);
                            if(OnLoad != null)
                                OnLoad.Execute();
                        }, StartingAnim, StartingAnimDelay);
                    }
                    else
                    {
                        ShooterLoader.LoadShooterFromData(CurShooterData, (result) =>
                        {
                            CurOpenModel = result;
                            InitModel(oninit);
                            if(OnLoad != null)
                                OnLoad.Execute();
                        }, shooterLoaded, StartingAnim, StartingAnimDelay);
                    }
				}
				else
				{
                    // An unknown ShooterItemID still calls oninit, but no model exists and OnLoad
                    // is not fired.
                    if(oninit != null)
					    oninit();
				}
			} else {
				//params set by parent
				InitModel(oninit);
                if(OnLoad != null)
                    OnLoad.Execute();
			}
		} else {
			Debug.LogWarning("No open shooter parent specified!");
            if (oninit != null)
                oninit();
		}
	}

    private void InitModel(Callback oninit = null)
    {
        Vector3 offset = Vector3.zero;
        if (CurOpenModel != null)
        {
            CurOpenController = CurOpenModel.GetComponent<OpenShooterController>();
			ShooterStagingInfo stageInfo = CurOpenModel.GetComponent<ShooterStagingInfo>();
			if(stageInfo != null)
			{
				// The staging offset becomes the model's local position below.
				offset = stageInfo.GetOffset();
			}
			if (!LoadedFromChild) {
            	CurOpenModel.transform.SetParent(OpenShooterParent);
				CurOpenModel.transform.localPosition = offset;
				if(!OverrideDefaultScale) CurOpenModel.transform.localScale = Vector3.one;
				if(!OverrideDefaultRotation) CurOpenModel.transform.localRotation = Quaternion.identity;
				// Gives the whole model hierarchy the layer of its new parent.
				if(OpenShooterParent != null) NGUITools.SetLayer(CurOpenModel, OpenShooterParent.gameObject.layer);
			}


			if (CurShooterData != null) {
				if (CurShooterData.IsFace) {
					// Face shooters get the current user's picture applied as a special texture.
					ShooterLoader.ApplySpecialTexture(CurOpenModel, User.Me.Picture);
				}
			}
        }
        else
        {
            Debug.LogWarning("Current open shooter model is null!");
        }

        // oninit runs even when there is no model, so callers must check GetOpenModel.
        if (oninit != null)
            oninit();
    }
}
