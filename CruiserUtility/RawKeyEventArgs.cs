using System;

namespace CruiserUtility
{
    /// <summary>
    /// The arguments of RawKeyEventHandler, which each part's CruiserUtility declares.
    /// </summary>
    public class RawKeyEventArgs : EventArgs
    {
    }
}
