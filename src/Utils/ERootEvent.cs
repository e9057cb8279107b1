/*
 * Root-level events; EntryProxy.Process raises Tick with its delta.
 */
namespace Utils
{
	public enum ERootEvent
	{
		Tick = 0,
	}
}
