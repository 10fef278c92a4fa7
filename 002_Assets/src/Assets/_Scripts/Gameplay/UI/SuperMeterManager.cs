/*
 * Shows one of four super meters near the local player's Charge object and keeps the visible one
 * in step with where that object sits on the field. Awake localizes and sizes the button labels,
 * hides every meter and hooks static input and player events. Update finds the local player and
 * its Charge once, attaches this object's Follow to it, and then picks a meter each frame by the
 * sign of the Charge's x and z. Show and Hide toggle the active meter and set the m_Showing flag
 * that EnableMeter reads when swapping meters. Starting input, a knock-out or losing the right to
 * use a special hides the meter, while cancelling input or respawning tries to show it again.
 */
using System.Collections.Generic;
using UnityEngine;

public class SuperMeterManager : CBaseComponent
{
    public SuperMeter TopLeft;
    public SuperMeter TopRight;
    public SuperMeter BottomLeft;
    public SuperMeter BottomRight;

    [Space(10), Header("Use Super Labels")]
    public List<TextMesh> UseSuperLabels;

    [Space(10), Header("Use Daily Labels")]
    public List<TextMesh> UseDailyLabels_Free;

    public List<TextMesh> UseDailyLabels_Daily;

    [Space(10), Header("Use Cubes Labels")]
    public List<TextMesh> UseCubesLabels;
    
    /// <summary>
    /// Reference button width that the per-language font sizes are tuned for;
    /// SetLabelSizeForLanguage scales each font size by the measured width divided by this value.
    /// </summary>
    public float BaseButtonSize = 0.1481481f;
    private float m_CurrentButtonWidth = 0.1481481f;
    
    private SuperMeter[] m_Meters;
    private SuperMeter m_Active;
    
    /// <summary>
    /// Static, so every instance shares it; Update clears it at the start of each frame.
    /// </summary>
    public static bool ButtonTouched = false;

    public SuperMeter ActiveMeter
    {
        get { return m_Active; }
    }

    private bool m_Showing;
    private Charge m_Charge;
    private Player m_Player;
    /// <summary>
    /// m_LastX and m_LastZ hold the Charge position at the last meter switch; Hide and a refused
    /// Show set both to float.MinValue so the next differing quadrant counts as movement.
    /// </summary>
    private float m_LastX;
    private float m_LastZ;
    /// <summary>
    /// Set in OnDestroy; Update and the public methods return early once it is set.
    /// </summary>
    private bool m_Destroyed;

    #region MonoBehaviour Functions
    void Awake()
    {
        SetLabelSizeForLanguage();

        m_Meters = new SuperMeter[] { TopLeft, BottomLeft, TopRight, BottomRight };
        foreach (SuperMeter meter in m_Meters)
        {
            meter.gameObject.SetActive(false);
        }
        // TopRight stays the default until Update picks a quadrant.
        m_Active = TopRight;

        // These events are static, so OnDestroy must remove these same handlers or the destroyed
        // component would keep receiving them.
        ShooterInputLocal.InputStartedEvent += InputStartedHandler;
        ShooterInputLocal.InputCanceledEvent += InputCanceledHandler;

        Player.RespawnedEvent += HandleRespawnedEvent;
        Player.KnockedOutEvent += HandleKnockedOutEvent;

        foreach (TextMesh meshText in UseSuperLabels)
        {
            meshText.text = Localization.Get("useSuper");
        }
        foreach (TextMesh meshText in UseDailyLabels_Free)
        {
            meshText.text = "1 " + Localization.Get("free");
        }
        foreach (TextMesh meshText in UseDailyLabels_Daily)
        {
            meshText.text = Localization.Get("daily");
        }
        foreach (TextMesh meshText in UseCubesLabels)
        {
            meshText.text = Localization.Get("use");
        }
    }

    void OnDestroy()
    {
        ShooterInputLocal.InputStartedEvent -= InputStartedHandler;
        ShooterInputLocal.InputCanceledEvent -= InputCanceledHandler;

        Player.RespawnedEvent -= HandleRespawnedEvent;
        Player.KnockedOutEvent -= HandleKnockedOutEvent;

        m_Destroyed = true;
    }

    void Update()
    {
        if (m_Destroyed || GameManager.Instance == null)
        {
            return;
        }

        ButtonTouched = false;

        // Until the Charge is cached, each frame tries to fetch it from the local player; the
        // frame that finds it only sets Follow to four units above the Charge and picks no meter.
        if(!m_Charge)
        {
            if (GameManager.Instance.GetLocalPlayer() == null)
            {
                return;
            }
            m_Charge = GameManager.Instance.GetLocalPlayer().GetCachedComponent<Charge>();
            m_Player = GameManager.Instance.GetLocalPlayer();

            if(m_Charge == null)
            {
                return;
            }
            GetCachedComponent<Follow>().SetFollow(m_Charge.gameObject, Vector3.up * 4);
        }
        else
        {
            if(m_Player == null)
            {
                return;
            }

            float x = m_Charge.transform.position.x;
            float z = m_Charge.transform.position.z;
            // A switch needs movement over 0.01 on either axis since the last recorded switch, so
            // a Charge resting on a quadrant boundary does not swap meters every frame.
            bool xChanged = Mathf.Abs(x - m_LastX) > 0.01f;
            bool zChanged = Mathf.Abs(z - m_LastZ) > 0.01f;

            if(m_Player.CanUseSpecial())
            {
                SuperMeter newActive;
                // Example: x = 2, z = -1 gives TopLeft; x = -2, z = 3 gives BottomRight. A
                // coordinate of exactly 0 falls in the x >= 0 or z <= 0 branch.
                if (x >= 0)
                {
                    if(z <= 0)
                    {
                        newActive = TopLeft;
                    }
                    else
                    {
                        newActive = BottomLeft;
                    }
                }
                else
                {
                    if(z <= 0)
                    {
                        newActive = TopRight;
                    }
                    else
                    {
                        newActive = BottomRight;
                    }
                }

                if (m_Active != newActive)
                {
                    if(xChanged || zChanged)
                    {
                        m_LastX = x;
                        m_LastZ = z;
                        EnableMeter(newActive);
                    }
                }
            }
            else
            {
                // Runs every frame while the player cannot use a special, so the meter stays
                // hidden until a later Show succeeds.
                Hide();
            }
        }
    }
    #endregion

    #region Public Functions
    /// <summary>
    /// While showing, the old meter is hidden and the new one shown; otherwise only m_Active
    /// changes, and the next Show displays it.
    /// </summary>
    public void EnableMeter(SuperMeter meter)
    {
        if(m_Destroyed)
        {
            return;
        }
        // Hide clears m_Showing, so the flag is copied before calling it.
        bool showing = m_Showing;

        if (showing)
        {
            Hide();
        }

        m_Active = meter;

        if (showing)
        {
            Show();
        }
    }

    public void Show()
    {
        // Nothing is shown before turn 2, before Update has found the local player, or while the
        // player cannot use a special; the position reset makes the next Update treat any quadrant
        // change as movement.
        if(m_Destroyed || CPlayField.Instance.TurnCount < 2 || m_Player == null || !m_Player.CanUseSpecial())
        {
            m_LastX = float.MinValue;
            m_LastZ = float.MinValue;
            return;
        }
        // Runs the same quadrant check as a frame update so the meter shown matches the Charge's
        // current position; this also clears ButtonTouched.
        Update();

        m_Showing = true;
        if (m_Active != null)
        {
            m_Active.Show();
        }
    }

    public void Hide()
    {
        if(m_Destroyed)
        {
            return;
        }
        // float.MinValue makes the next difference from any real position exceed 0.01, so a
        // pending quadrant switch happens on the first Update after hiding.
        m_LastX = float.MinValue;
        m_LastZ = float.MinValue;
        m_Showing = false;
        if (m_Active != null)
        {
            m_Active.Hide();
        }
    }

    void InputStartedHandler(Vector3 viewPosition)
    {
        Hide();
    }

    void InputCanceledHandler()
    {
        Show();
    }
    #endregion

    #region Event Handlers
    void HandleRespawnedEvent(Player sender)
    {
        // Only the local player's events matter; respawns or knock-outs of other players are
        // ignored.
        if(sender == m_Player)
        {
            Show();
            return;
        }
    }
    void HandleKnockedOutEvent(Player sender)
    {
        if (sender == m_Player)
        {
            Hide();
            return;
        }
    }
    #endregion

    void SetLabelSizeForLanguage()
    {
        // Measured button width is TopLeft's button scale divided by its sprite's width. If it
        // equals BaseButtonSize, fonts keep their table size; at double that width, a table size
        // of 40 becomes 80, truncated to int.
        m_CurrentButtonWidth = (TopLeft.SuperButton.transform.localScale.x / TopLeft.SuperButton.GetComponent<SpriteRenderer>().sprite.bounds.size.x);

        // Each of the three label groups looks up a per-language base size and falls back to the
        // English entry when the current language has none.
        if(Constants.PF_USE_SUPER_FONT_SIZE.ContainsKey(Localization.language))
        {
            foreach (TextMesh meshText in UseSuperLabels)
            {
                meshText.fontSize = (int)(Constants.PF_USE_SUPER_FONT_SIZE[Localization.language] * m_CurrentButtonWidth / BaseButtonSize);
            }
        }
        else
        {
            foreach (TextMesh meshText in UseSuperLabels)
            {
                meshText.fontSize = (int)(Constants.PF_USE_SUPER_FONT_SIZE[Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH]] * m_CurrentButtonWidth / BaseButtonSize);
            }
        }

        if (Constants.PF_FREE_FONT_SIZE.ContainsKey(Localization.language))
        {
            foreach (TextMesh meshText in UseDailyLabels_Free)
            {
                meshText.fontSize = (int)(Constants.PF_FREE_FONT_SIZE[Localization.language] * m_CurrentButtonWidth / BaseButtonSize);
            }
        }
        else
        {
            foreach (TextMesh meshText in UseDailyLabels_Free)
            {
                meshText.fontSize = (int)(Constants.PF_FREE_FONT_SIZE[Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH]] * m_CurrentButtonWidth / BaseButtonSize);
            }
        }


        if (Constants.PF_DAILY_FONT_SIZE.ContainsKey(Localization.language))
        {
            foreach (TextMesh meshText in UseDailyLabels_Daily)
            {
                meshText.fontSize = (int)(Constants.PF_DAILY_FONT_SIZE[Localization.language] * m_CurrentButtonWidth / BaseButtonSize);
            }
        }
        else
        {
            foreach (TextMesh meshText in UseDailyLabels_Daily)
            {
                meshText.fontSize = (int)(Constants.PF_DAILY_FONT_SIZE[Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH]] * m_CurrentButtonWidth / BaseButtonSize);
            }
        }
    }
}
