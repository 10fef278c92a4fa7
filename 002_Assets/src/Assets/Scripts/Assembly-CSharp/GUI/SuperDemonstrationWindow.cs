/*
 * Pop-up that plays a looping demo movie of a super next to its name, description and trigger
 * text. The static Open loads and instantiates the prefab and, unless told not to, calls
 * Initialize. Initialize fills the labels, starts loading the movie and fades the window in. Close
 * runs the stored callback first and destroys the window once the fade-out ends.
 */
using UnityEngine;
using System;

public class SuperDemonstrationWindow : CBaseComponent
{
    #region << Ref Declarations >>
    public TweenAlpha AlphaTween;

    public UILabel NameBody;                //NameBody
    public UILabel SecondaryNameBody;       //NameBody_Secondary

    public UILabel DescriptionBody;         //DescriptionBody
    public UILabel TriggerBody;

    public UITexture MovieTexture;
    public MediaPlayerCtrl DemoMovie;
    #endregion

    private Callback OnClose;
    private string m_MovieName = string.Empty;

    public static SuperDemonstrationWindow Open(Special.SpecialInfo specialInfo, bool initialize = true, Callback onClose = null)
    {
        string path = "Prefabs/GUI/SuperDemonstrationWindow";
        UnityEngine.Object staticPrefab = Resources.Load<UnityEngine.Object>(path);
        if (staticPrefab == null)
        {
            Debug.LogError("SuperDemonstrationWindow prefab does not exist in " + path);
            // Returns null on a missing prefab or script, so callers must check the result.
            return null;
        }

        GameObject obj = (GameObject)Instantiate(staticPrefab);
        SuperDemonstrationWindow ret = obj.GetComponent<SuperDemonstrationWindow>();
        if (ret == null)
        {
            Debug.LogError("SuperDemonstrationWindow script does not exist on the prefab!");
            Destroy(obj);
            return null;
        }

        // With initialize false, the caller must call Initialize itself before the window shows
        // anything.
        if (initialize)
        {
            ret.Initialize(specialInfo, onClose);
        }

        return ret;
    }

    public void Initialize(Special.SpecialInfo specialInfo, Callback onClose = null)
    {
        //bodies
        NameBody.text = specialInfo.Name;
        SecondaryNameBody.text = specialInfo.Name;

        DescriptionBody.text = specialInfo.Description;
        TriggerBody.text = specialInfo.TriggerDescription;

        // The movie file name is the unlocalized name lowercased plus ".mov", e.g. "Ghost" gives
        // "ghost.mov".
        m_MovieName = specialInfo.UnlocalizedName.ToLowerInvariant() + ".mov";

        MovieTexture.cachedTransform.localEulerAngles = Vector3.zero;

        // Playback starts only once the player reports the movie ready.
        DemoMovie.OnReady = delegate
        {
            DemoMovie.Play();
            Debug.LogWarning("Video is ready! Starting playback");
        };

        DemoMovie.m_bLoop = true;
        DemoMovie.Load(m_MovieName);

        AlphaTween.PlayForward();

        OnClose = onClose;
    }

    public void Awake()
    {
        // English shows NameBody and hides the secondary label; any other language, or a missing
        // NameBody, shows the secondary label instead.
        if (NameBody && Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH])
        {
            if (SecondaryNameBody)
            {
                SecondaryNameBody.gameObject.SetActive(false);
            }
            NameBody.gameObject.gameObject.SetActive(true);
        }
        else if (SecondaryNameBody)
        {
            if (NameBody)
            {
                NameBody.gameObject.SetActive(false);
            }
            SecondaryNameBody.gameObject.SetActive(true);
        }
    }

    public void Close()
    {
        if (OnClose != null)
		{
			OnClose();
		}

        // SetOnFinished replaces any earlier finish handlers, so only the destroy runs after the
        // fade-out.
        AlphaTween.SetOnFinished(delegate
        {
            Destroy(_gameobject);
        });
        AlphaTween.PlayReverse();
    }
}
