/*
 * Declares native entry points and Win32 device-change constants, and turns the text those sources
 * produce into usable values. ConvertID rewrites a device interface path into an instance ID.
 * ParseDeviceData splits one ':'-separated device record into a DeviceObject. Both work on plain
 * strings and keep no state of their own.
 */
using Mellaza.Managers;
using System;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text.RegularExpressions;

namespace GpuSwitchBG
{
    public static class DeviceMgr
    {
        #region defines
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll")]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        [DllImport("HPDevMan.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr EnumClass();

        [DllImport("HPDevMan.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr EnumDevice(string ClassName);

        [DllImport("HPDevMan.dll", CharSet = CharSet.Unicode)]
        public static extern int TriggerDevice(string deviceID, int ctrlCode);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressCallback(int value);

        /// <summary>
        /// Sequential layout keeps the fields in declared order to match the Win32 device-interface
        /// broadcast record; dbcc_name is marshalled as a fixed 255-character inline buffer rather
        /// than a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        }

        private static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        private static readonly Guid GUID_DISPLAY_DEVICE_ARRIVAL = new Guid("1CA05180-A699-450A-9A0C-DE4FBE3DDD89");
        private static readonly Guid GUID_DEVINTERFACE_DISPLAY_ADAPTER = new Guid("5B45201D-F2F2-4F3B-85BB-30FF1F953599");

        public const Int32 WM_DEVICECHANGE = 0x0219;    // 537 (0x219)
        public const Int32 DBT_DEVICEREMOVECOMPLETE = 0x8004; // 32772 (0x8004)
        public const Int32 DBT_DEVICEARRIVAL = 0x8000; // 32768 (0x8000)
        public const Int32 DBT_DEVTYP_DEVICEINTERFACE = 5;
        public const Int32 DBT_DEVNODES_CHANGED = 0x0007;

        public const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;

        public const int DEVICE_ENABLE = 1;
        public const int DEVICE_DISABLE = 2;

        public const string DUMP_PHANTOM = "DUMP_PHANTOM";
        public const string CM_PROB_DISABLED = "CM_PROB_DISABLED";
        public const string DN_HAS_PROBLEM = "DN_HAS_PROBLEM@";
        public const string DN_PRIVATE_PROBLEM = "DN_PRIVATE_PROBLEM";
        public const string DN_STARTED = "DN_STARTED";
        public const string DN_NONSTARTED = "DN_NONSTARTED";

        private static IntPtr notificationHandle;
        #endregion
        /// <summary>
        /// Splits on '#' and uses the first three parts: the text after "?\" in the first part,
        /// then the next two, joined by backslashes. For example
        /// @"\\?\USB#VID_1234&amp;PID_5678#ABC#{...}" gives @"USB\VID_1234&amp;PID_5678\ABC", and
        /// the part after the third is dropped. Fewer than three parts returns an empty string.
        /// </summary>
        public static string ConvertID(string dbcc_name)
        {
            string _ret = string.Empty;

            string[] _dats = dbcc_name.Split(new char[] { '#' });

            if (_dats.Length >= 3)
            {
                string _prefix, _pnpid, _park;

                // If "?\" is absent, IndexOf returns -1 and the +2 skips only the first character.
                _prefix = _dats[0].Substring(_dats[0].IndexOf(@"?\") + 2);
                _pnpid = _dats[1];
                _park = _dats[2];

                _ret = (_prefix + @"\" + _pnpid + @"\" + _park);
            }

            return _ret;
        }

        public static DeviceObject ParseDeviceData(string deviceData)
        {
            DeviceObject _device = new DeviceObject();

            //deviceInfo_0000030f_A12251ED54A4-5 : NVIDIA GeForce RTX 2070 : [SYSTEM:1F14][OS:1F0B][Bus:08,0,0][Active]Wed Feb 26 14:07:10 2020 @27
            string[] _dats = deviceData.Split(new char[] { ':' });
            // Splitting on runs of non-digits and dropping empty pieces turns "Bus:08,0,0" into
            // "08","0","0", giving bus 8. A field with no digits leaves the array empty;
            // FirstOrDefault then gives null, and Convert.ToUInt32(null) gives 0.
            string[] _businfo = Regex.Split(_dats[2], @"\D+").Where(x => x != string.Empty).ToArray();
            string[] _state = _dats[3].Split(new char[] { '@' });

            string _id = _dats[0].ToUpper();
            string _desc = _dats[1].Trim(new char[] { '\n' });
            uint _bus = Convert.ToUInt32(_businfo.FirstOrDefault());
            string _busType = _state[0];
            // Text before '@' is stored as State, so "Active@27" gives State "Active" and code 27.
            // With no '@' the code stays -1.
            int _problemCode = -1;
            if (_state.Length > 1)
                _problemCode = Convert.ToInt32(_state[1]);

            string _parent = _dats[4];

            _device.ID = _id;
            _device.State = _busType;
            _device.Desc = _desc;
            _device.BusNumber = _bus;
            _device.BusType = GPU.Unknown;
            _device.ProblemCode = _problemCode;
            _device.Parent = _parent;

            return _device;
        }
    }
}
