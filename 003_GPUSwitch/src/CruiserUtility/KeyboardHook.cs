/*
 * Declares a keyboard hook record of five int fields and a delegate type for raw key events.
 */
namespace CruiserUtility
{
	public struct KBDLLHOOKSTRUCT
	{
		public int vkCode;
		public int scanCode;
		public int flags;
		public int time;
		public int dwExtraInfo;
	}

	public delegate void RawKeyEventHandler(object sender, RawKeyEventArgs args);
}
