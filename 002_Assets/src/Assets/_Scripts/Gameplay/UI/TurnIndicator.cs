/*
 * Keeps an indicator two units above the current shooter and shows or hides it around aiming.
 * Static input and launch events are hooked in Awake and removed in OnDestroy; starting input or
 * launching hides it, and cancelling input shows it again. Show uses a cached ShooterInput or
 * searches the scene for one, and LateUpdate keeps the position in step as the shooter moves.
 */
using UnityEngine;

public class TurnIndicator : CBaseComponent
{
    public SpriteRenderer InnerCircle;
    public SpriteRenderer OuterCircle;

    private ShooterInput m_Shooter;

    #region MonoBehaviour Functions
    void Awake()
    {
        ShooterInput.ShooterLaunchedEvent += ShooterLaunchedHandler;
        ShooterInputLocal.InputStartedEvent += InputStartedEvent;
        ShooterInputLocal.InputCanceledEvent += InputCanceledEvent;
    }

    void InputStartedEvent(Vector3 viewPosition)
    {
        Hide();
    }
    void InputCanceledEvent()
    {
        Show();
    }

    void LateUpdate()
    {
        if (m_Shooter != null)
        {
            GetCachedComponent<Transform>().position = m_Shooter.GetCachedComponent<Transform>().position + Vector3.up * 2;
        }
    }

    void OnDestroy()
    {
        ShooterInput.ShooterLaunchedEvent -= ShooterLaunchedHandler;
        ShooterInputLocal.InputStartedEvent -= InputStartedEvent;
        ShooterInputLocal.InputCanceledEvent -= InputCanceledEvent;
    }
    #endregion

    #region Public Functions
    public void Show()
    {
        // Unity's null test also treats a destroyed shooter as missing, so a stale reference is
        // replaced by a new search.
        if(!m_Shooter)
        {
            m_Shooter = FindObjectOfType<ShooterInput>();
        }
        if(m_Shooter)
        {
            GetCachedComponent<Transform>().position = m_Shooter.GetCachedComponent<Transform>().position + Vector3.up * 2;
            _gameobject.SetActive(true);
        }
        else
        {
            Debug.LogError("No shooter found by TurnIndicator!");
        }
    }

    public void Show(ShooterInput shooter)
    {
        // A null shooter falls back to the cached or searched one.
        if (!shooter)
        {
            Show();
            return;
        }
        m_Shooter = shooter;
        Show();
    }

    public void Hide()
    {
        _gameobject.SetActive(false);
    }
    #endregion

    #region EventHandlers
    void ShooterLaunchedHandler(ShooterInput sender, Vector3 launchVector)
    {
        Hide();
    }
    #endregion
}
