/*
 * Single shared window that shows a super's name, description and trigger text. The static
 * Instance is set in Awake and cleared in OnDestroy. Open reuses that instance or instantiates the
 * prefab, and OpenWindow activates the object and fades it in. CloseWindow fades out and
 * deactivates the object rather than destroying it, so the next Open reuses it.
 */
using UnityEngine;

public sealed class SuperDescriptionWindow : CBaseComponent
{
    #region << Ref Declarations >>
    public TweenAlpha AlphaTween;

    public UILabel NameBody;                //NameBody
    public UILabel SecondaryNameBody;       //NameBody_Secondary

    public UILabel DescriptionBody;         //DescriptionBody
    public UILabel TriggerBody;
    #endregion
    #region << Singleton >>
    private static SuperDescriptionWindow Instance = null;

    private void Awake()
    {
        // Registers this window as the shared one; the language check below picks the name label,
        // then the object hides until OpenWindow.
        Instance = this;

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

        _gameobject.SetActive(false);
    }

    void OnDestroy()
    {
        Instance = null;
    }
    #endregion

    public static void Open(Special.SpecialInfo specialInfo)
    {
        if (Instance != null)
        {
            Instance.OpenWindow(specialInfo);
        }
        else
        {
            string path = "Prefabs/GUI/SuperDescriptionWindow";
            UnityEngine.Object staticPrefab = Resources.Load<UnityEngine.Object>(path);
            if (staticPrefab == null)
            {
                Debug.LogWarning("SuperDescriptionWindow::static Open -> prefab does not exist in the specified path!");
                return;
            }

            GameObject obj = (GameObject)Instantiate(staticPrefab);
            // Replaces Instance with the new copy's script, which stays null if the prefab lacks
            // it.
            Instance = obj.GetComponent<SuperDescriptionWindow>();
            if (Instance == null)
            {
                Debug.LogWarning("SuperDescriptionWindow::static Open -> SuperDescriptionWindow script does not exist on the prefab!");
                Destroy(obj);
                return;
            }

            Instance.OpenWindow(specialInfo);
        }
    }

    public void OpenWindow(Special.SpecialInfo specialInfo)
    {
        _gameobject.SetActive(true);

        NameBody.text = specialInfo.Name;
        SecondaryNameBody.text = specialInfo.Name;

        DescriptionBody.text = specialInfo.Description;
        TriggerBody.text = specialInfo.TriggerDescription;

        // Drops a pending hide from an earlier CloseWindow, so reopening during the fade-out
        // doesn't leave the window deactivated.
        AlphaTween.onFinished.Clear();
        AlphaTween.PlayForward();
    }

    public void CloseWindow()
    {
        // EventDelegate.Set replaces any existing finish handlers with this single deactivate.
        EventDelegate.Set(AlphaTween.onFinished, delegate
        {
            _gameobject.SetActive(false);
        });
        AlphaTween.PlayReverse();
    }
}
