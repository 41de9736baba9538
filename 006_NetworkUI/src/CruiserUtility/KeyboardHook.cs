/*
 * Declares a sequential-layout struct of five ints for native keyboard hook data, plus a raw key
 * event delegate.
 */
using System.Runtime.InteropServices;

namespace CruiserUtility
{
    [StructLayout(LayoutKind.Sequential)]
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
