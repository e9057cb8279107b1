/*
 * Loading-screen bridge event ids; Start and End bound the list.
 */
namespace Utils
{
	public enum EBridgeEvent
	{
		Start = 0,
		SetLoadingTitle,
		SetLoadingProgress,
		SetLoadingTip,
		SetLoadingVisible,
		End
    }
}
