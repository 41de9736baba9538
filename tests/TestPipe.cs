/*
 * TestPipe plays the service end of a named pipe, and DeviceTable feeds device records through a
 * temporary file named by an environment variable. Both are disposed in using blocks, so the pipe
 * and the file go away after each test. The assembly attribute runs tests one at a time because
 * they share static settings, files next to the binaries, and that process-wide variable.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The service's end of a pipe, reading and writing raw packets: command id, payload length, payload.
    /// </summary>
    internal sealed class TestPipe : IDisposable
    {
        private readonly NamedPipeServerStream server;
        private readonly Task accepted;

        public TestPipe()
        {
            // The GUID in the name keeps each pipe distinct from every other test's.
            string name = "Tests" + Guid.NewGuid().ToString("N");
            Path = @"\\.\pipe\" + name;
            // One instance, byte mode, and asynchronous, so WaitForConnectionAsync can wait while
            // the test goes on.
            server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // Waiting starts here, so a client can connect at any time after construction.
            // ReadPacket and Send each wait up to 10 seconds for it.
            accepted = server.WaitForConnectionAsync();
        }

        public string Path { get; private set; }

        public byte[] ReadPacket(out int commandId)
        {
            Assert.True(accepted.Wait(10000), "no client connected");
            // The header is two 32-bit ints, the command id and then the payload length, in
            // BitConverter's byte order.
            byte[] header = ReadExactly(8);
            commandId = BitConverter.ToInt32(header, 0);
            return ReadExactly(BitConverter.ToInt32(header, 4));
        }

        public void Send(int commandId, byte[] data)
        {
            Assert.True(accepted.Wait(10000), "no client connected");
            server.Write(BitConverter.GetBytes(commandId), 0, 4);
            server.Write(BitConverter.GetBytes(data.Length), 0, 4);
            server.Write(data, 0, data.Length);
            server.Flush();
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                // A pipe read may return fewer bytes than asked for, so the loop keeps reading. A
                // return of 0 means the client closed.
                int n = server.ReadAsync(buffer, read, count - read).Result;
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// Connects a client and waits until it can send.
        /// </summary>
        public static void Connect(PipeClient.PipeClientBase client)
        {
            var connected = new ManualResetEventSlim();
            // Subscribes before Connect so a connection made at once is not missed.
            client.PipeConnected += delegate { connected.Set(); };
            client.Connect();
            Assert.True(connected.Wait(10000), "the client did not connect");
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    /// <summary>
    /// A device table for the HPDevMan stand-in, in a temporary file that HPDEVMAN_TABLE names.
    /// </summary>
    internal sealed class DeviceTable : IDisposable
    {
        private readonly string file = System.IO.Path.GetTempFileName();

        public DeviceTable(params string[] records)
        {
            File.WriteAllLines(file, records);
            // The variable is process-wide: a later table replaces it, and after Dispose it still
            // names the deleted file.
            Environment.SetEnvironmentVariable("HPDEVMAN_TABLE", file);
        }

        public string[] Records
        {
            // Read from disk on every access, so it shows changes the code under test wrote to the
            // table.
            get { return File.ReadAllLines(file); }
        }

        public void Dispose()
        {
            File.Delete(file);
        }
    }
}
