/*
 * Drives NetworkPipeClient against a TestPipe server in three ways. Each command is checked byte
 * by byte as the client frames it. A packet sent by the server must reach DataReceived. With no
 * server listening, every command returns false. Connected clients get the 650-byte buffer that
 * MainControl sets before connecting.
 */
using System;
using System.Linq;
using System.Threading;
using NetworkUI.PipeClient;
using PipeClient;
using Xunit;

namespace Tests
{
    /// <summary>
    /// NetworkPipeClient as MainControl uses it: buffer size 650, Connect, then DataReceived.
    /// </summary>
    public class NetworkPipeClientTests
    {
        private static NetworkPipeClient Connect(TestPipe pipe)
        {
            var client = new NetworkPipeClient(pipe.Path);
            // The size is set before Connect, and the SetPriority packet below carries a payload
            // of exactly this many bytes.
            client.SetBufferSize(650);
            TestPipe.Connect(client);
            return client;
        }

        [Fact]
        public void CommandsWriteTheirValuesAtTheirOffsets()
        {
            using (var pipe = new TestPipe())
            {
                var client = Connect(pipe);
                int commandId;

                Assert.True(client.SetPriority(0x1122334455667788, 2));
                byte[] data = pipe.ReadPacket(out commandId);
                Assert.Equal((int)NetworkCommandID.COMMAND_SET_PRIORITY, commandId);
                Assert.Equal(650, data.Length);
                // Values are laid out in BitConverter's byte order. The 64-bit value fills bytes
                // 0-7 and the int starts at byte 8.
                Assert.Equal(0x1122334455667788UL, BitConverter.ToUInt64(data, 0));
                Assert.Equal(2, BitConverter.ToInt32(data, 8));

                Assert.True(client.SetBlocked(42, 1));
                data = pipe.ReadPacket(out commandId);
                Assert.Equal((int)NetworkCommandID.COMMAND_SET_BLOCKED, commandId);
                Assert.Equal(42UL, BitConverter.ToUInt64(data, 0));
                Assert.Equal(1, BitConverter.ToInt32(data, 8));

                Assert.True(client.SetDualforce(new[] { 5, 6, 7, 8 }));
                data = pipe.ReadPacket(out commandId);
                Assert.Equal((int)NetworkCommandID.COMMAND_SET_DUALFORCE, commandId);
                // The four ints lie back to back from offset 0, four bytes each.
                Assert.Equal(new[] { 5, 6, 7, 8 }, new[] { 0, 4, 8, 12 }.Select(offset => BitConverter.ToInt32(data, offset)));
            }
        }

        [Fact]
        public void APacketFromTheServiceReachesDataReceivedWithItsIdAndData()
        {
            using (var pipe = new TestPipe())
            {
                var client = Connect(pipe);
                // The bytes count 0 to 255 and wrap, so a shifted or truncated copy would not
                // match.
                byte[] record = Enumerable.Range(0, 648).Select(i => (byte)i).ToArray();
                pipe.Send((int)NetworkCommandID.COMMAND_APPLICATION_DETAIL, record);
                // The packet is sent and given time to arrive before any handler is attached, yet
                // the test still expects DataReceived to deliver it.
                Thread.Sleep(200);

                PipeData received = null;
                var arrived = new ManualResetEventSlim();
                client.DataReceived += (sender, data) => { received = data; arrived.Set(); };

                Assert.True(arrived.Wait(10000));
                Assert.Equal((int)NetworkCommandID.COMMAND_APPLICATION_DETAIL, received.commandId);
                // Only the first 648 bytes are compared, because Data may be longer than what was
                // sent.
                Assert.Equal(record, received.Data.Take(648));
            }
        }

        [Fact]
        public void WithNoServiceTheCommandsReturnFalse()
        {
            // A fresh random name means no server is listening.
            var client = new NetworkPipeClient(@"\\.\pipe\Tests" + Guid.NewGuid().ToString("N"));
            client.SetBufferSize(650);
            // No wait for PipeConnected here, because that event never comes without a server.
            client.Connect();

            // Each command returns false instead of throwing when the pipe never opened.
            Assert.False(client.SetMode(1));
            Assert.False(client.SetPriority(1, 1));
            Assert.False(client.InitDualforce());
        }
    }
}
