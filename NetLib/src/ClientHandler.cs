/*
 * Wraps one TcpClient and its NetworkStream, offering blocking and async sends and, when
 * auto-receive is on, a background loop that reads chunks and raises DataReadEvent with each one.
 * The loop and Disconnect share IsWorking, so whichever path ends the connection first closes the
 * stream and client, and later calls do nothing. Send and SendAsync let stream errors escape,
 * while the Try forms turn any error into false.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace NetLib
{
    public class ClientHandler
    {
        private readonly NetworkStream _stream;
        public TcpClient Client { get; }

        public event EventHandler<byte[]> DataReadEvent;
        public event EventHandler<Exception> ExceptionOccuredEvent;

        public bool IsWorking { get; private set; }
        public int BufferSize { get; set; }
        public bool AutoReceiveEnabled { get; }

        public ClientHandler([NotNull]TcpClient client, int bufferSize = 1024, bool autoReceiveEnabled = true)
        {
            BufferSize = bufferSize;
            Client = client;
            IsWorking = true;
            AutoReceiveEnabled = autoReceiveEnabled;

            // The stream is taken before the listener starts, because the listener reads from it
            // at once.
            _stream = Client.GetStream();

            if (AutoReceiveEnabled)
                Task.Factory.StartNew(LocalClientListener, TaskCreationOptions.LongRunning);             
        }          
        
        /// <exception cref="Exception"><c>Exception</c>.</exception>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public void Send([NotNull]byte[] data)
        {
            _stream.Write(data, 0, data.Length);
        }

        public void Disconnect()
        {
            if (!IsWorking)
                return;

            IsWorking = false;
            _stream.Close();
            Client.Close();
        }

        public bool TrySend(byte[] data)
        {
            try
            {
                Send(data);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <exception cref="Exception"><c>Exception</c>.</exception>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public async Task SendAsync([NotNull]byte[] data)
        {
            await _stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
        }

        public async Task<bool> TrySendAsync(byte[] data)
        {
            try
            {
                await SendAsync(data).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        private async Task LocalClientListener()
        {
            var buffer = new byte[BufferSize];

            while (Client.Connected)
            {
                // BufferSize can change while the loop runs, so the buffer is reallocated before
                // the next read, e.g. from 1024 to 4096 bytes after an update.
                if (BufferSize != buffer.Length)
                    buffer = new byte[BufferSize];

                try
                {
                    var readCount = await _stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    // A read of zero bytes means the remote side closed its end.
                    if (readCount == 0)
                    {
                        Disconnect();
                        break;
                    }

                    // Handlers get a new array of exactly readCount bytes, so the next read can
                    // overwrite the reused buffer without changing data they hold.
                    var responseBuffer = new byte[readCount];
                    Array.Copy(buffer, 0, responseBuffer, 0, readCount);

                    DataReadEvent?.Invoke(this, responseBuffer);
                }
                catch (Exception ex)
                {
                    // An exception thrown by a DataReadEvent handler also lands here, so a
                    // throwing handler is reported and then ends the connection.
                    ExceptionOccuredEvent?.Invoke(this, ex);

                    Disconnect();
                    break;
                }
            }
        }
    }
}
