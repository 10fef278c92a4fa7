/// <summary>
/// Holds at most one state at a time. A null state makes Update and ForceExit do nothing.
/// </summary>
public class FiniteStateMachine<T>
{
    //CURRENT STATE OF THE FSM; A FSM CAN ONLY BE IN 1 STATE AT A TIME 
    private IFSMState<T> m_CurrentState;

    public FiniteStateMachine()
    {

    }

    //YOU MUST CALL THIS METHOD BEFORE YOUR FIRST FSM UPDATE 
    public void Initialize(IFSMState<T> initialState)
    {
        //SET THE INITIAL STATE, RETURN A REFERENCE TO YOUR FSM 
        ChangeState(initialState);
    }

    //CYCLES THROUGH TO THE CURRENT STATE, CALLING THAT STATE'S EXECUTE LOGIC 
    // Note: This is the only statement needed in game loop.
    public void Update()
    {
        if (m_CurrentState != null)
        {
            //CALL THIS FRAME'S CURRENT STATE'S UPDATE/EXECUTE LOGIC 
            m_CurrentState.Update();
        }
    }

    //FULLY CHANGES FROM ONE STATE TO THE NEXT 
    public void ChangeState(IFSMState<T> newState)
    {
        //ENSURE THAT THE STATE IS NOT NULL 
        if (m_CurrentState != null)
        {
            //EXIT FROM THE CURRENT STATE 
            m_CurrentState.Exit(false);
        }

        //UPDATE THE CURRENT STATE 
        m_CurrentState = newState;

        //ENSURE THAT THE NEW STATE ISN'T NULL 
        if (m_CurrentState != null)
        {
            //ENTER TO THE NEW CURRENT STATE 
            m_CurrentState.Enter();
        }
    }

    /// <summary>
    /// Calls Exit(true) but keeps the state as current, so a later ChangeState calls Exit on it
    /// again, this time with false.
    /// </summary>
    public void ForceExit()
    {
        if(m_CurrentState != null)
        {
            m_CurrentState.Exit(true);
        }
    }
}
