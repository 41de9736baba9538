/*
 * Connects to a named pipe on the local machine in message mode, sends UTF-8 text, and raises
 * MessageReceived for each complete message it reads. Connect starts an asynchronous read loop
 * that keeps its buffer and partial message in a PipeClientState. ReadCallback starts the next
 * read while the pipe stays connected, so handlers run on the thread that completes the read and
 * not on the caller's. Send works only after Connect has succeeded. Errors in Connect, Send and
 * the write callback are caught and never reach the caller.
 */
using System;
using System.IO.Pipes;
using System.Text;

namespace NamedPipeChannel
{
    // Raised by PipeClient instances as an argument to PipeClient.OnMessageReceived
    public class MessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Null and empty messages are rejected, which is why ReadCallback checks that a message is
        /// not empty before building one.
        /// </summary>
        public MessageReceivedEventArgs(string message)
        {
            if (String.IsNullOrEmpty(message))
            {
                if (message == null) throw new ArgumentNullException("message");
                throw new ArgumentException("Empty string.", "message");
            }

            Message = message;
        }

        public string Message { get; private set; }
    }

    public sealed class PipeClient : IDisposable
    {
        private NamedPipeClientStream ClientStream { get; set; }
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        private bool disposed = false;

        public PipeClient(string pipeName, PipeDirection pipeDirection)
        {
            // PipeOptions.Asynchronous is set so the stream can serve the BeginRead and BeginWrite
            // calls below.
            ClientStream = new NamedPipeClientStream(".", pipeName, pipeDirection, PipeOptions.Asynchronous);
        }



        /// <summary>
        /// The timeout is in milliseconds. Message read mode can only be set on a connected pipe,
        /// so it is set after Connect. A timeout or access failure is written to the console, and
        /// the client stays unconnected.
        /// </summary>
        public void Connect(int timeout = 1000)
        {
            try
            {
                // After Dispose this throws and the catch below prints it, so a disposed client
                // fails without the caller knowing.
                if (disposed) throw new ObjectDisposedException(typeof(PipeClient).Name);

                ClientStream.Connect(timeout);
                ClientStream.ReadMode = PipeTransmissionMode.Message;

                PipeClientState pipeClientState = new PipeClientState(ClientStream);
                ClientStream.BeginRead(pipeClientState.Buffer, 0, pipeClientState.Buffer.Length, new AsyncCallback(ReadCallback), pipeClientState);
            }
            catch (Exception e)
            {
                // Common exceptions when trying to connect include:
                // System.TimeoutException, System.UnauthorizedAccessExceptions, InvalidOperationException
                Console.WriteLine(e.ToString());
            }

        }

        public void Send(string value)
        {
            try
            {
                if (disposed) throw new ObjectDisposedException(typeof(PipeClient).Name);
                byte[] messageBuffer = Encoding.UTF8.GetBytes(value);
                // The write is only started here; SendCallback completes it, receiving the stream
                // as its state.
                ClientStream.BeginWrite(messageBuffer, 0, messageBuffer.Length, new AsyncCallback(SendCallback), ClientStream);
            }
            catch (Exception)
            {
            }
        }

        private void SendCallback(IAsyncResult iar)
        {
            NamedPipeClientStream clientStream = (NamedPipeClientStream)iar.AsyncState;
            // As in Send, a failed write is not reported.
            try
            {
                clientStream.EndWrite(iar);
            }
            catch (Exception)
            {
            }
        }




        private void ReadCallback(IAsyncResult ar)
        {
            PipeClientState pipeClientState = (PipeClientState)ar.AsyncState;
            // IsMessageComplete tells whether the server's message ended with this read; until
            // then the chunks pile up in Message.
            int read = pipeClientState.PipeClient.EndRead(ar);

            // Convert buffer to a string and append to current message.
            string value = Encoding.UTF8.GetString(pipeClientState.Buffer, 0, read);
            pipeClientState.Message.Append(value);

            // If we have the entire message, 
            // process the request using a consumer 
            // callback and clear the message. The empty read that ends a closed pipe raises nothing.
            if (pipeClientState.PipeClient.IsMessageComplete && pipeClientState.Message.Length > 0)
            {
                OnMessageReceived(new MessageReceivedEventArgs(pipeClientState.Message.ToString()));
                pipeClientState.Message.Clear();
            }

            if (pipeClientState.PipeClient.IsConnected)
            {
                // Later reads ask for at most 255 bytes of the 8125-byte buffer. A 600-byte
                // message arriving after the first read therefore completes over three callbacks
                // of 255, 255 and 90 bytes.
                pipeClientState.PipeClient
                               .BeginRead(pipeClientState.Buffer, 0, 255, ReadCallback, pipeClientState);
            }
        }

        private void OnMessageReceived(MessageReceivedEventArgs e)
        {
            var handler = MessageReceived;
            if (handler != null) handler(this, e);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call disposes the stream, and the flag makes Connect and Send throw from
        /// then on.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    ClientStream.Dispose();
                }

                // Indicate that the instance has been disposed.
                disposed = true;
            }
        }
    }

    internal class PipeClientState
    {
        /// <summary>
        /// This size sets the buffer length, and so the size of the first read that Connect starts.
        /// </summary>
        private const int BufferSize = 8125;

        public PipeClientState(NamedPipeClientStream pipeServer)
            : this(pipeServer, new byte[BufferSize])
        { }

        public PipeClientState(NamedPipeClientStream pipeServer, byte[] buffer)
        {
            PipeClient = pipeServer;
            Buffer = buffer;
            Message = new StringBuilder();
        }
        public byte[] Buffer { get; private set; }
        public NamedPipeClientStream PipeClient { get; private set; }
        public StringBuilder Message { get; private set; }
    }

    /// <summary>
    /// Same shape as PipeClientState but for a server stream, with a cancellation token supplied by
    /// whoever creates it.
    /// </summary>
    internal class PipeServerState
    {
        private const int BufferSize = 8125;

        public PipeServerState(NamedPipeServerStream pipeServer, System.Threading.CancellationToken token)
            : this(pipeServer, new byte[BufferSize], token)
        { }

        public PipeServerState(NamedPipeServerStream pipeServer, byte[] buffer, System.Threading.CancellationToken token)
        {
            PipeServer = pipeServer;
            Buffer = buffer;
            ExternalCancellationToken = token;
            Message = new StringBuilder();
        }

        public byte[] Buffer { get; private set; }
        public NamedPipeServerStream PipeServer { get; private set; }
        public System.Threading.CancellationToken ExternalCancellationToken { get; private set; }
        public StringBuilder Message { get; private set; }
    }
}
