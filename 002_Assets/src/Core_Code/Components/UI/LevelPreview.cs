using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Represents a live rendering of actual gameplay layouts
/// </summary>
public class LevelPreview : CBaseComponent 
{
    /// <summary> Resource path for instantiation of this object. </summary>
    public const string PREFAB_PATH = "Prefabs/GUI/LevelPreviewCamera";

    /// <summary> The reference to the preview render camera. </summary>
    public Camera RenderCamera = null;
    /// <summary> The resolution of the render texture. </summary>
    public Vector2 RenderTextureSize = new Vector2(500, 200);

    /// <summary> The offset between preview-board and his parent </summary>
    public Vector3 ChildLevelOffset = default(Vector3);

    /// <summary> All LevelPreviews that were created through the preview-button of a level. </summary>
    public static readonly Dictionary<LevelData, LevelPreview> LevelPreviews = new Dictionary<LevelData, LevelPreview>();

    /// <summary>
    /// Create the RenderTexture based on the specified size, and assign it to the RenderCamera.
    /// </summary>
    public RenderTexture GetRenderTexture
    {
        // The texture is created lazily at the rounded RenderTextureSize, 500x200 by default, with
        // an 8-bit depth buffer. Once LoadPreview has run, this returns the texture that
        // LoadPreview assigned instead.
        get
        {
            if (RenderCamera == null)
                return null;

            // Already have a target texture
            if (RenderCamera.targetTexture != null)
            {
                return RenderCamera.targetTexture;
            }

            // Instantiate a new target texture
            RenderCamera.targetTexture = new RenderTexture(Mathf.RoundToInt(RenderTextureSize.x), Mathf.RoundToInt(RenderTextureSize.y), 8);
            return RenderCamera.targetTexture;
        }
    }

    /// <summary>
    /// Download and initialize an external layout for a preview.
    /// </summary>
    public void SetupBoard(LevelData levelData, Callback<bool> onSuccess = null, bool add = false)
    {
        // The layout may arrive later. A null layout reports false and leaves the name and camera
        // untouched.
        levelData.GetLayout(layout =>
        {
            if (layout == null)
            {
                if (onSuccess != null)
                    onSuccess(false);
                return;
            }

            // onSuccess fires inside LoadPreview, before the name and camera size are set. With
            // add set, Dictionary.Add throws if this LevelData is already registered.
            LoadPreview(layout, onSuccess);

            name = "{Preview} " + levelData.Name;

            RenderCamera.orthographicSize = 2.55f;
            if (add)
                LevelPreviews.Add(levelData, this);
        });
    }

    /// <summary>
    /// Initialize a local-layout for a preview.
    /// </summary>
    public void SetupBoard(JSONObject layout, Callback<bool> onSuccess = null)
    {
        LoadPreview(layout, onSuccess);

        // Missing "data" or "itemId" yields the name "{Preview} invalidId".
        name = "{Preview} " + layout.Get("data", JSONObject.obj).Get("itemId", "invalidId");

        RenderCamera.orthographicSize = 2.55f;
    }

    /// <summary>
    /// Common initialization-behaviours for either a local or external layout.
    /// </summary>
    private void LoadPreview(JSONObject layout, Callback<bool> onSuccess)
    {
        if (layout == null || layout.IsNull)
        {
            if (onSuccess != null)
                onSuccess(false);
            return;
        }

        // The imported board becomes a child of this object at ChildLevelOffset, rotated by Euler
        // (0, 90, -90).
        PlayfieldData data = Importer.ImportPlayfieldPreview(layout);
        data.transform.parent = transform;
        data.transform.localPosition = ChildLevelOffset;
        data.transform.localRotation = Quaternion.Euler(new Vector3(0, 90, -90));
        // This replaces any target texture already on the camera. The new one has a 4-bit depth
        // buffer.
        RenderCamera.targetTexture = new RenderTexture(Mathf.RoundToInt(RenderTextureSize.x), Mathf.RoundToInt(RenderTextureSize.y), 4);

        // NGUITools.SetLayer applies the preview camera's layer to this object and all its
        // children, including the new board.
        NGUITools.SetLayer(gameObject, RenderCamera.gameObject.layer);
        // The preview survives scene loads. OnLevelWasLoaded deactivates it outside LevelSelect.
        DontDestroyOnLoad(gameObject);

        if (onSuccess != null)
            onSuccess(true);
    }

    /// <summary>
    /// Before leaving LevelSelect this has to be de-activated to not block other cameras in the scene.
    /// After that it can be de-instantiated.
    /// </summary>
    private void OnLevelWasLoaded(int level)
    {
        // Outside LevelSelect the object is only deactivated and its texture detached. It is not
        // destroyed here.
        if (Application.loadedLevelName != "LevelSelect")
        {
            gameObject.SetActive(false);
            RenderCamera.targetTexture = null;
        }
    }
}
