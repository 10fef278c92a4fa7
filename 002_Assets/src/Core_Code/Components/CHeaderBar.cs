/*
 * Header bar shared by the menu scenes. Each frame it mirrors the user's level and experience into
 * the label and bar. It routes the currency and shooter buttons to the Buy scene through the
 * "targetShop" DataStore key, and it walks the scene history backwards when back is pressed. The
 * static pop flags are shared by every header instance: SetPopValues sets them for the next back
 * press, and each pop resets them to defaults.
 */
using System.Collections.Generic;
using Data;
using UnityEngine;

public class CHeaderBar : CBaseComponent
{
    public UIProgressBar levelPointBar;
    public UILabel userLevel;
    public UILabel pointsLabel;
    public UIWidget BackButton;
    public UIWidget CyvavelButton;
    public UIWidget CubezButton;
    public UIWidget ShootersButton;

    public UILabel BuyLabel;

    /// <summary>
    /// These options are passed to PopScene on the next back press. They are static, so a value set
    /// before a scene change still applies after the new scene's header exists.
    /// </summary>
    private static bool ShowLoad = true;
    private static bool ShowFade = true;
    private static bool CloseLoad = true;
    private static bool CloseFade = true;

    public bool EnableSubscription = true;

    /// <summary>
    /// The back-button event is subscribed here and unsubscribed in OnDestroy under the same flag.
    /// Changing EnableSubscription between the two calls would leave the handler attached to a
    /// destroyed header.
    /// </summary>
    private void Awake()
    {
        if (EnableSubscription)
        {
            CGlobals.backButtonPressedEvent += OnBackPressed;
        }
    }

    private void Start()
    {
        if (BackButton != null)
        {
            // The Lobby is treated as the root, so the back button is hidden there.
            BackButton.cachedGameObject.SetActive(Application.loadedLevelName != "Lobby");
        }
    }

    private void OnDestroy()
    {
        if (EnableSubscription)
        {
            CGlobals.backButtonPressedEvent -= OnBackPressed;
        }
    }

    public void Update()
    {
        // Exits if User is Null
        if (User.Me == null)
            return;

        if (userLevel != null)
            userLevel.text = Localization.Get(CGlobals.currentLevel.ToString());

        // Right after login, the first frame copies the user's level progress into CGlobals and
        // clears the flag. Later frames read the cached CGlobals value rather than User.Me.
        if (CGlobals.loggingStart) //loggging into a game
        {
            if (levelPointBar != null)
                levelPointBar.value = User.Me.LevelProgress;
            CGlobals.levelProgress = User.Me.LevelProgress;
            CGlobals.loggingStart = false;

            if (pointsLabel != null)
            {
                // The denominator is the experience total at which the next level is reached. For
                // example, Exp 1500, LevelExpEarned 300 and LevelExpNeeded 1000 give top 1200 and
                // the label "1500/2200".
                long top = User.Me.Exp - User.Me.LevelExpEarned;
                pointsLabel.text = "[73A5B3]" + User.Me.Exp + "/" + (top + User.Me.LevelExpNeeded);
            }
        }
        else //not logged in a game
        {
            if (levelPointBar != null)
                levelPointBar.value = CGlobals.levelProgress;

            if (pointsLabel != null)
            {
                long top = User.Me.Exp - User.Me.LevelExpEarned;
                pointsLabel.text = "[73A5B3]" + User.Me.Exp + "/" + (top + User.Me.LevelExpNeeded);
            }
        }
    }

    public void EnableDisableButtons(bool enable, bool alphaOut = false)
    {
        // Passing true includes colliders on inactive children, so buttons that are hidden now
        // still get toggled.
        BoxCollider[] arrColliders = GetComponentsInChildren<BoxCollider>(true);

        if (arrColliders != null)
        {
            for (int i = 0; i < arrColliders.Length; ++i)
            {
                arrColliders[i].enabled = enable;
            }
        }

        // The buttons are dimmed only when disabling with alphaOut. Every other call restores full
        // opacity.
        if (alphaOut && !enable)
        {
            BackButton.alpha = 0.5f;
            CyvavelButton.alpha = 0.5f;
            CubezButton.alpha = 0.5f;
            ShootersButton.alpha = 0.5f;
        }
        else
        {
            BackButton.alpha = 1f;
            CyvavelButton.alpha = 1f;
            CubezButton.alpha = 1f;
            ShootersButton.alpha = 1f;
        }
    }

    /// <summary>
    /// All four flags default to true, so calling this with no arguments restores the normal pop
    /// behaviour.
    /// </summary>
    public static void SetPopValues(bool showload = true, bool showfade = true, bool closeload = true, bool closefade = true)
    {
        ShowLoad = showload;
        ShowFade = showfade;
        CloseLoad = closeload;
        CloseFade = closefade;
    }

    public void OnCubesPressed()
    {
        DataStore.Add("targetShop", "Cubes");
        vOnBuyPressed();
    }

    public void OnDarblesPressed()
    {
        DataStore.Add("targetShop", "Cyvavel");
        vOnBuyPressed();
    }

    public void OnShootersPressed()
    {
        DataStore.Add("targetShop", "Shooters");
        vOnBuyPressed();
    }

    private void vOnBuyPressed()
    {
        // Outside the Buy scene, "targetShop" is left in DataStore and the Buy scene is loaded.
        // Inside it, the header's grandparent CBuyMore switches tabs directly, and the key is
        // removed after use.
        if (Application.loadedLevelName != "Buy")
            LevelTransitionManager.Instance.LoadScene("Buy");
        else if (transform.parent != null)
        {
            Transform grandParent = transform.parent.parent;
            if (grandParent != null)
            {
                CBuyMore buyFade = grandParent.GetComponent<CBuyMore>();
                if (buyFade != null)
                {
                    switch (DataStore.Get<string>("targetShop"))
                    {
                        case "Cubes": buyFade.ForceOpenCubes(); break;
                        case "Cyvavel": buyFade.ForceOpenCyvavel(); break;
                        case "Shooters": buyFade.ForceOpenShooters(); break;
                    }
                    DataStore.Remove("targetShop");
                }
            }
        }
    }

    public void OnBackPressed()
    {
        if (LevelTransitionManager.Instance.IsFading)
        {
            return;
        }
        // This also respects EnableDisableButtons: with the back collider disabled, hardware back
        // presses do nothing.
        if(BackButton.GetComponent<Collider>().enabled == false)
        {
            return;
        }

        if (LevelTransitionManager.Instance.SceneHistory.Count > 0)
        {
            string sceneName = Application.loadedLevelName;
            // The scene name is matched case-insensitively so that any casing of PlayField reaches
            // its case below.
            if (string.Equals(sceneName, "PlayField", System.StringComparison.OrdinalIgnoreCase))
                sceneName = "PlayField";
            switch (sceneName)
            {
                case "Buy":
                    // Buy is popped temporarily only to peek at the scene beneath it. It is pushed
                    // back before PopScene so that the pop removes Buy itself. If Buy was the only
                    // entry, it stays popped and the Lobby is loaded.
                    string buyScene = LevelTransitionManager.Instance.SceneHistory.Pop(); // Pop "Buy"
                    string previousScene = "Lobby";
                    if (LevelTransitionManager.Instance.SceneHistory.Count > 0)
                        previousScene = LevelTransitionManager.Instance.SceneHistory.Peek();
                    else
                    {
                        LevelSelect.GoToLobby();
                        break;
                    }

                    // From LevelSelect or Training, going back without an equipped shooter goes to
                    // the Lobby instead of returning to those scenes.
                    if (previousScene == "LevelSelect" || previousScene == "Training")
                    {
                        if (User.Me.EquippedShooter == null)
                        {
                            LevelTransitionManager.Instance.SceneHistory.Push(buyScene);
                            LevelSelect.GoToLobby();
                            break;
                        }
                    }
                    LevelTransitionManager.Instance.SceneHistory.Push(buyScene);

                    // PopScene uses whatever flags SetPopValues last set, then they are reset so
                    // they affect only this one pop.
                    LevelTransitionManager.Instance.PopScene(ShowLoad, ShowFade, CloseLoad, CloseFade);

                    // Reset back to default
                    SetPopValues();
                    break;

                case "LevelSelect": LevelSelect.GoToLobby(); break;
                case "PlayField": LevelSelect.GoToLobby(); break;
                case "Lobby": break;

                default:
                    LevelTransitionManager.Instance.PopScene(ShowLoad, ShowFade, CloseLoad, CloseFade);

                    // Reset back to default
                    SetPopValues();
                    break;
            }
        }
        else
        {
            Debug.LogWarning("No scenes left in history! Fix this ASAP! Returning to Lobby as a failsafe...");
            LevelSelect.GoToLobby();
        }

        // The back sound plays on every path that gets past the fading and collider checks,
        // including the Lobby no-op.
        SoundManager.PlaySound(SoundManager.Sound.BackButton);
    }

    public void OnBasePressed()
    {
        if (LevelTransitionManager.Instance.IsFading)
        {
            return;
        }
        LevelSelect.GoToLobby();
        SoundManager.PlaySound(SoundManager.Sound.BackButton);
    }
}
