/*
 * Receives engine notification codes as an int.
 */
namespace Utils
{
	public interface INotification
	{
		void Notification(int what);
	}
}
