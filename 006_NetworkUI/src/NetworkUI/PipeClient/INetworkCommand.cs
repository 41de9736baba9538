namespace NetworkUI.PipeClient
{
    /// <summary>
    /// The network service's commands; each returns false when it could not be sent.
    /// </summary>
    public interface INetworkCommand
    {
        bool SetMode(int mode);
        bool GetAdapter();
        bool SetPriority(ulong order, int pri_lvl);
        bool SetBlocked(ulong order, int block);
        bool InitDualforce();
        bool SetDualforce(int[] arr);
        bool DualforceState();
    }
}
