/*
 * Declares a set of boolean hardware queries for CPU, GPU, memory, network and device listing,
 * plus an enum of numeric command IDs.
 */
using System.Net.Sockets;
using System.Windows;

namespace GPUSwitch
{
    public interface AboutCommand
    {
        bool GetCpuUsage();
        bool EnumDevices();
        bool GetGpuUsage();
        bool GetGpuTemp();
        bool GetMemoryUsage();
       
        bool GetNetworkSpeed();
    }

    /// <summary>
    /// Each ID is given explicitly, so reordering the members doesn't change their values.
    /// </summary>
    public enum AboutCommandID
    {
        COMMAND_GET_CPU_USAGE = 177,
        COMMAND_GET_CPU_Temperature = 242,
        COMMAND_GET_GPU_USAGE = 179,
        COMMAND_GET_GPU_Temperature = 180,
        COMMAND_GET_Memory_Load = 181,
        COMMAND_GET_Network_Speed = 182,
    }
}
