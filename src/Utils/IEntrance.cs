/*
 * Hooks for entering and leaving the scene tree.
 */
using Godot;

namespace Utils
{
	public interface IEntrance
	{
		void EnterTree();
		void ExitTree();
	}
}
