/*
 * A state machine over a fixed set of states. Construction enters the first state, so at least one
 * state is required. Enter<T> moves to the first state assignable to T, calling ExitState on the
 * old state and then EnterState with args on the new one. If no state matches, the current one
 * stays.
 */
namespace Utils
{
    public class EmptyState : IState
    {
        public virtual void EnterState(StateMachine stateMachine, params object[] args) { }

        public virtual void ExitState() { }

        public virtual void Tick(double dt) { }
    }

    public class StateMachine
    {
        IState current;
        readonly IState[] states;

        public StateMachine(params IState[] states)
        {
            this.states = states;
            current = states[0];
            current.EnterState(this);
        }

        public void Enter<T>(params object[] args)
            where T : IState
        {
            foreach (var s in states)
            {
                if (s is T state)
                {
                    current.ExitState();
                    current = state;
                    current.EnterState(this, args);
                    break;
                }
            }
        }

        public void Tick(double dt)
        {
            current.Tick(dt);
        }
    }
}
