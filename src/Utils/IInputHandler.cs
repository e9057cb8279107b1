/*
 * Receives input events passed to the implementer.
 */
using Godot;

namespace Utils
{
	public interface IInputHandler
	{
		void Input(InputEvent e);
	}
}
