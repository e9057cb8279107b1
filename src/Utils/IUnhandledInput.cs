/*
 * Receives input events that were not handled elsewhere.
 */
using Godot;

namespace Utils
{
	public interface IUnhandledInput
	{
		void UnhandledInput(InputEvent e);
	}
}
