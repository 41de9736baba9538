/*
 * Lists display-class devices through the native enumerator, parses each '|'-separated record into
 * a GPU, and classifies each one by bus number and parent ID. The GPU constructor copies a parsed
 * DeviceObject and starts Type at Unknown, and EnumDevices then replaces it.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mellaza.Managers;
using System;

using static Mellaza.Managers.LogManager;
using static GpuSwitchBG.DeviceMgr;

namespace GpuSwitchBG
{
    public class GPU : DeviceObject
    {
        public string Type { get; set; }

        public const string UMA = "UMA";
        public const string dGPU = "DGPU";
        public const string eGPU = "EGPU";
        public const string Unknown = "UNKNOWN";

        // Vendor & Model
        public const string SUPPORTED_TB3_VENDOR = "IXVEVO";
        public List<string> SUPPORTED_TB3_MODEL = new List<string> { "GA1-10-ACCELERATOR" };

        public GPU(DeviceObject obj)
        {
            ID = obj.ID;
            Desc = obj.Desc;
            State = obj.State;
            BusType = obj.BusType;
            BusNumber = obj.BusNumber;
            Type = Unknown;
            ProblemCode = obj.ProblemCode;
            Parent = obj.Parent;
        }
        #region Get Data

        public static List<GPU> EnumDevices()
        {
            List<GPU> _ret = new List<GPU>();
            // The native call returns a UTF-16 string. Every record is logged before any is
            // parsed, and a blank line follows them.
            IntPtr deviceData = DeviceMgr.EnumDevice("Display");
            string dat = Marshal.PtrToStringUni(deviceData);
            string[] _devices = dat.Split(new char[] { '|' });
            foreach (string _device in _devices)
            {
                LogMsg(E_LEVEL.NORMAL, "Device=" + _device);
            }
            LogMsg(E_LEVEL.NORMAL, "");

            foreach (string _device in _devices)
            {
                GPU _gpu = new GPU(DeviceMgr.ParseDeviceData(_device));
                _ret.Add(_gpu);

                // Bus 0 marks the integrated adapter (UMA). Any other bus counts as EGPU when the
                // parent ID contains "_0A66" and as DGPU otherwise, so bus 8 with such a parent
                // becomes EGPU.
                if (_gpu.BusNumber == 0)
                {
                    _gpu.Type = UMA;
                }
                else
                {
                    if (_gpu.Parent.Contains("_0A66"))
                    {
                        _gpu.Type = eGPU;
                    }
                    else
                    {
                        _gpu.Type = dGPU;
                    }


                }
            }

            return _ret;
        }
      
        #endregion
    }
}
