// Stand-in for the network service behind \\.\pipe\HPCruiserPipeNetwork, which NetworkUI talks to.
// It serves the pipe with the PipeClient framing, one client at a time; it keeps the mode, each
// application's priority and blocked values and the dual force values that it is sent, answers
// COMMAND_INIT_DUALFORCE with those values, and every two seconds reports the processes running on
// this machine as COMMAND_APPLICATION_DETAIL records (traffic it cannot measure: zero).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using PipeClient;

namespace NetworkService
{
    internal static class Program
    {
        private const int COMMAND_APPLICATION_DETAIL = 194;
        private const int COMMAND_SET_PRIORITY = 196;
        private const int COMMAND_SET_BLOCKED = 197;
        private const int COMMAND_SET_MODE = 198;
        private const int COMMAND_INIT_DUALFORCE = 199;
        private const int COMMAND_SET_DUALFORCE = 200;

        private static int mode;
        private static readonly Dictionary<ulong, int> priorities = new Dictionary<ulong, int>();
        private static readonly Dictionary<ulong, int> blocked = new Dictionary<ulong, int>();
        private static byte[] dualforce = new byte[16];

        private static void Main()
        {
            while (true)
            {
                using (var server = new NamedPipeServerStream("HPCruiserPipeNetwork", PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
                {
                    Console.WriteLine("Waiting for a client on \\\\.\\pipe\\HPCruiserPipeNetwork");
                    server.WaitForConnection();
                    var protocol = new PipeProtocol(server, 650);
                    var reporter = new Thread(() => { while (ReportApplications(protocol)) Thread.Sleep(2000); }) { IsBackground = true };
                    reporter.Start();
                    for (PipeData packet; (packet = protocol.Read()) != null;)
                    {
                        Handle(protocol, packet);
                    }
                }
            }
        }

        private static void Handle(PipeProtocol protocol, PipeData packet)
        {
            lock (priorities)
            {
                switch (packet.commandId)
                {
                    case COMMAND_SET_MODE:
                        mode = BitConverter.ToInt32(packet.Data, 0);
                        Console.WriteLine("Mode {0}", mode);
                        break;
                    case COMMAND_SET_PRIORITY:
                        priorities[BitConverter.ToUInt64(packet.Data, 0)] = BitConverter.ToInt32(packet.Data, 8);
                        break;
                    case COMMAND_SET_BLOCKED:
                        blocked[BitConverter.ToUInt64(packet.Data, 0)] = BitConverter.ToInt32(packet.Data, 8);
                        break;
                    case COMMAND_SET_DUALFORCE:
                        Array.Copy(packet.Data, dualforce, 16);
                        break;
                    case COMMAND_INIT_DUALFORCE:
                        protocol.Write(new PipeData { commandId = COMMAND_INIT_DUALFORCE, Data = (byte[])dualforce.Clone() });
                        break;
                }
            }
        }

        /// <summary>
        /// One 648-byte record a process: path (UTF-16, 260 chars), name (52 chars), upload,
        /// download, priority, blocked, then the order (the process id). False once the client is gone.
        /// </summary>
        private static bool ReportApplications(PipeProtocol protocol)
        {
            foreach (Process process in Process.GetProcesses())
            {
                string path = "";
                string processName;
                try
                {
                    processName = process.ProcessName;
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
                try
                {
                    path = process.MainModule.FileName;
                }
                catch (Exception)
                {
                }
                ulong order = (ulong)process.Id;
                byte[] record = new byte[648];
                Encoding.Unicode.GetBytes(path.Length > 259 ? path.Substring(0, 259) : path).CopyTo(record, 0);
                string name = processName.Length > 51 ? processName.Substring(0, 51) : processName;
                Encoding.Unicode.GetBytes(name).CopyTo(record, 520);
                lock (priorities)
                {
                    int value;
                    BitConverter.GetBytes(priorities.TryGetValue(order, out value) ? value : 0).CopyTo(record, 632);
                    BitConverter.GetBytes(blocked.TryGetValue(order, out value) ? value : 0).CopyTo(record, 636);
                }
                BitConverter.GetBytes(order).CopyTo(record, 640);
                if (!protocol.Write(new PipeData { commandId = COMMAND_APPLICATION_DETAIL, Data = record }))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
