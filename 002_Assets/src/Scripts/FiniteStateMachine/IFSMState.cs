/// <summary>
/// A state of a FiniteStateMachine owned by a T: entered when the machine changes to it,
/// updated each machine Update, exited when the machine leaves it (forced on ForceExit).
/// </summary>
public interface IFSMState<T>
{
    void Enter();

    void Update();

    void Exit(bool forced = false);
}
