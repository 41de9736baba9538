/*
 * Sends fixed-ID commands over a named-pipe connection held by the base class. Each public method
 * fills a PipeData with a command ID and a payload, then returns whether the base class's
 * `protocol` exists and accepted the write. The query methods send zeroed buffers. SwitchGPU is
 * the only method that builds a real payload: it reads the current GPU list, enables the chosen
 * device locally, and sends an ASCII list of "ID:code|" entries.
 */
using CruiserLocalization;
using GPUSwitch;
using PipeClient;
using System;
using System.Linq;
using System.Text;

namespace GPUSwitch
{
    public class AboutThisValvaraPipeClient : PipeClient.PipeClientBase, AboutCommand
    {
        public AboutThisValvaraPipeClient(string path)
           : base(path)
        {

        }

        ~AboutThisValvaraPipeClient()
        {
        }

        public bool EnumDevices()
        {
            PipeData pipeData = new PipeData();
            pipeData.commandId = 242;
            pipeData.Data = new byte[256 * 4];
            // `&&` short-circuits, so with no protocol nothing is written and the method returns
            // false.
            return protocol != null && protocol.Write(pipeData);
        }

        /// <summary>
        /// Returns false without sending anything when no GPUs are enumerated; otherwise it returns
        /// the result of the pipe write.
        /// </summary>
        public bool SwitchGPU(String gpuName)
        {
            var gpuList = GPU.EnumDevices();
            StringBuilder gpuSwitchList = new StringBuilder();
            if (gpuList.Count <= 0)
            {
                return false;
            }

            // A disabled UMA adapter, if there is one, is listed with code 1; only the first match
            // is taken.
            var umaGPU = gpuList.FirstOrDefault(x => x.Type == "UMA" && (x.State == "CM_PROB_DISABLED"));
                
            if (umaGPU != null)
            {
                gpuSwitchList.AppendFormat("{0}:{1}|", umaGPU.ID, 1);
            }

            // Every non-UMA adapter is listed with code 2, including the one being selected.
            var otherGpus = gpuList.Where(x => (x.Type != "UMA")).ToList();
            if (otherGpus != null)
            {
                otherGpus.ForEach(delegate(GPU x)
                {
                        gpuSwitchList.AppendFormat("{0}:{1}|", x.ID, 2);
                });
            }

            // The selection matches on Desc and not ID, so the selected device can appear twice:
            // first with code 2 from the loop above, then here with code 1. For example, DGPU "B"
            // selected next to a disabled UMA "A" yields "A:1|B:2|B:1|".
            var selectedGPU = gpuList.FirstOrDefault(x => (x.Desc == gpuName));
            if (selectedGPU != null)
            {
                gpuSwitchList.AppendFormat("{0}:{1}|", selectedGPU.ID, 1);
                // The local enable happens before the pipe command is built and sent.
                GPUSwitch.DeviceMgr.TriggerDevice(selectedGPU.ID, DeviceMgr.DEVICE_ENABLE);
            }

            // Disabled EGPU entries are added with code 1 only when the selected GPU is of type
            // DGPU.
            var dgpu = gpuList.FirstOrDefault(x => x.Type == "DGPU" && (x.Desc == gpuName));

            if (dgpu !=null)
            {
                var egpu= gpuList.Where(x => x.Type == "EGPU" && (x.State == "CM_PROB_DISABLED")).ToList();
                if (egpu != null)
                {
                    egpu.ForEach(delegate(GPU x)
                    {

                        gpuSwitchList.AppendFormat("{0}:{1}|", x.ID, 1);
                    });
                }
            }
                      
            PipeData pipeData = new PipeData();
            pipeData.commandId = 177;
            pipeData.Data = Encoding.ASCII.GetBytes(gpuSwitchList.ToString());
            return protocol != null && protocol.Write(pipeData);
        }

        public bool GetCpuUsage()
        {
            PipeData pipeData = new PipeData();
            pipeData.commandId = (int)AboutCommandID.COMMAND_GET_CPU_USAGE;
            pipeData.Data = new byte[256];
            return protocol != null && protocol.Write(pipeData);
        }

        public bool GetGpuTemp()
        {
            PipeData pipeData = new PipeData();
            pipeData.commandId = (int)AboutCommandID.COMMAND_GET_GPU_Temperature;
            pipeData.Data = new byte[256];
            return protocol != null && protocol.Write(pipeData);
        }

        public bool GetGpuUsage()
        {
            PipeData pipeData = new PipeData();
            pipeData.commandId = (int)AboutCommandID.COMMAND_GET_GPU_USAGE;
            pipeData.Data = new byte[256];
            return protocol != null && protocol.Write(pipeData);
        }

        public bool GetMemoryUsage()
        {
            PipeData pipeData = new PipeData();
            pipeData.commandId = (int)AboutCommandID.COMMAND_GET_Memory_Load;
            pipeData.Data = new byte[256];
            return protocol != null && protocol.Write(pipeData);
        }

        public bool GetNetworkSpeed()
        {
            PipeData pipeData = new PipeData();
            pipeData.commandId = (int)AboutCommandID.COMMAND_GET_Network_Speed;
            pipeData.Data = new byte[256];
            return protocol != null && protocol.Write(pipeData);
        }


    }

}
