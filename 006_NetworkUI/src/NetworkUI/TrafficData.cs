/*
 * Holds a process count and current upload and download values as uints.
 */
namespace NetworkUI
{
    public struct TrafficData
    {
        public uint totalProcess;
        public uint CurrUP;
        public uint CurrDW;
    };
}
