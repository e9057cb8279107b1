/*
 * StateMachine state: entry with arguments, plus exit and tick hooks.
 */
namespace Utils
{
	public interface IState 
	{
		void EnterState(StateMachine stateMachine, params object[] args);
		void ExitState();
		void Tick(double dt);
	}
}
