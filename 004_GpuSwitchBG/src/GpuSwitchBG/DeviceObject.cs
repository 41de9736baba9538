using Mellaza.Managers;

namespace GpuSwitchBG
{
    /// <summary>
    /// Plain holder filled by DeviceMgr.ParseDeviceData; ProblemCode holds a boxed int, -1 when
    /// none was reported.
    /// </summary>
    public class DeviceObject
    {
        public string ID { get; set; }
        public string Desc { get; set; }
        public string State { get; set; }
        public string BusType { get; set; }
        public uint BusNumber { get; set; }
        public object ProblemCode { get; internal set; }
        public string Parent { get; set; }
    }
}
