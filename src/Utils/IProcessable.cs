/*
 * Per-update hook that receives the elapsed delta.
 */
namespace Utils
{
	public interface IProcessable
	{
		void Process(double delta);
	}
}
