using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;

namespace PipeClient
{
    /// <summary>
    /// One packet: the command id and its payload.
    /// </summary>
    public class PipeData
    {
        public int commandId;
        public byte[] Data;
    }

    public delegate void PipeConnectedEventHandler(object sender);

    public delegate void DataReceivedEventHandler(object sender, PipeData data);

    public static class DashboardCommands
    {
        public const int HID_EVENT_MSG_A = 1;
    }

    public enum AppCommands
    {
        A_GetCurrentValvaraKey = 2,
        A_SimpleTask = 3,
        A_ComplicatedTask = 4
    }

    public static class Utility
    {
        /// <summary>
        /// Reads a value of the given blittable type from data at offset.
        /// </summary>
        public static object RawDeserialize(byte[] data, int offset, Type type)
        {
            int size = Marshal.SizeOf(type);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(data, offset, buffer, size);
                return Marshal.PtrToStructure(buffer, type);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <summary>
    /// The framing on the pipe: each packet is its command id and its payload length (two
    /// little-endian Int32) followed by the payload. A payload shorter than the buffer size is read
    /// into a zeroed buffer of that size, so fixed offsets can be read from it.
    /// </summary>
    public class PipeProtocol
    {
        private readonly Stream stream;
        private readonly int bufferSize;

        public PipeProtocol(Stream stream, int bufferSize)
        {
            this.stream = stream;
            this.bufferSize = bufferSize;
        }

        public bool Write(PipeData data)
        {
            byte[] payload = data.Data ?? new byte[0];
            byte[] packet = new byte[8 + payload.Length];
            BitConverter.GetBytes(data.commandId).CopyTo(packet, 0);
            BitConverter.GetBytes(payload.Length).CopyTo(packet, 4);
            payload.CopyTo(packet, 8);
            try
            {
                lock (stream)
                {
                    stream.Write(packet, 0, packet.Length);
                    stream.Flush();
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// The next packet, or null once the other end has closed the pipe.
        /// </summary>
        public PipeData Read()
        {
            byte[] header = ReadExactly(8);
            if (header == null)
            {
                return null;
            }
            int length = BitConverter.ToInt32(header, 4);
            byte[] data = new byte[Math.Max(length, bufferSize)];
            byte[] payload = ReadExactly(length);
            if (payload == null)
            {
                return null;
            }
            payload.CopyTo(data, 0);
            return new PipeData { commandId = BitConverter.ToInt32(header, 0), Data = data };
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
            }
            return buffer;
        }
    }

    /// <summary>
    /// Client of a service's pipe (a Windows pipe path such as \\.\pipe\name). Connect returns at
    /// once; a background thread connects, reconnects after the service goes away, and raises
    /// DataReceived once per packet. Packets that arrive before any handler is attached are kept
    /// and handed to the first one.
    /// </summary>
    public class PipeClientBase
    {
        private readonly string server;
        private readonly string pipeName;
        private int bufferSize;
        private readonly Queue<PipeData> pending = new Queue<PipeData>();
        private DataReceivedEventHandler dataReceived;

        /// <summary>
        /// Null while not connected.
        /// </summary>
        protected PipeProtocol protocol;

        public event PipeConnectedEventHandler PipeConnected;

        public event DataReceivedEventHandler DataReceived
        {
            add
            {
                lock (pending)
                {
                    dataReceived += value;
                    while (pending.Count > 0)
                    {
                        value(this, pending.Dequeue());
                    }
                }
            }
            remove
            {
                lock (pending)
                {
                    dataReceived -= value;
                }
            }
        }

        public PipeClientBase(string path)
        {
            string[] parts = path.Split('\\');
            server = parts[2];
            pipeName = string.Join("\\", parts, 4, parts.Length - 4);
        }

        public void SetBufferSize(int size)
        {
            bufferSize = size;
        }

        public void Connect()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        private void Run()
        {
            while (true)
            {
                try
                {
                    using (var stream = new NamedPipeClientStream(server, pipeName, PipeDirection.InOut))
                    {
                        stream.Connect(1000);
                        var connected = new PipeProtocol(stream, bufferSize);
                        protocol = connected;
                        PipeConnected?.Invoke(this);
                        for (PipeData data; (data = connected.Read()) != null;)
                        {
                            lock (pending)
                            {
                                if (dataReceived == null)
                                {
                                    pending.Enqueue(data);
                                }
                                else
                                {
                                    dataReceived(this, data);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(1000);
                }
                protocol = null;
            }
        }
    }
}
