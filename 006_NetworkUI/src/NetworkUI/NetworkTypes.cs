using System;

namespace NetworkUI
{
    public class LayoutChangedEventArgs : EventArgs
    {
        public LayoutChangedEventArgs(LAYOUT_MODE mode)
        {
            Mode = mode;
        }

        public LAYOUT_MODE Mode { get; private set; }
    }

    /// <summary>
    /// An application of MainControl's list.
    /// </summary>
    public class App
    {
    }

    /// <summary>
    /// One application as the service reports it (see MainControl.PipeClient_DataReceived).
    /// </summary>
    public class AppTraffic
    {
        public string ItemAppName { get; set; }
        public string ItemPath { get; set; }
        public uint ItemDL { get; set; }
        public uint ItemUL { get; set; }
        public uint ItemTotalBandwidth { get; set; }
        public uint ItemPri { get; set; }
        public uint ItemBlk { get; set; }
        public ulong ItemOrder { get; set; }

        public bool IsBlocked
        {
            get { return ItemBlk != 0; }
        }
    }
}
