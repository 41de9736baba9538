/*
 * Holds a five-field struct shaped like the Win32 low-level keyboard hook record, plus a key event
 * delegate.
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
