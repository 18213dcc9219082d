/*
 * Manages one TCP client connection with a status of Stopped, Connecting or IsWorking, and raises
 * StatusChangedEvent on each real change. OnConnect takes the stream, sets IsWorking and may start
 * a receive listener; OnStop closes the stream and client and sets Stopped. Callers read and write
 * directly, or with auto-receive enabled, data arrives through DataReadEvent. A closed or failed
 * read or write calls StartReconnectionIfNeeded, which replaces the client in a background
 * Reconnection loop aimed at RemoteHost and RemotePort. GenerateExceptions chooses between
 * rethrowing errors and returning false or 0.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace NetLib
{
    public enum ClientStatus
    {
        IsWorking,
        Stopped,
        Connecting,
    }

    public class NetClientSlim
    {
        private NetworkStream _networkStream;
        private ClientStatus _status;
        private readonly object _reconnectionLock = new object();

        public event EventHandler<byte[]> DataReadEvent;

        public event EventHandler<Exception> ReceiveExceptionOccuredEvent;

        public event EventHandler ConnectEvent;

        public string RemoteHost { get; private set; }

        public int RemotePort { get; private set; }

        public bool IsWorking => Status == ClientStatus.IsWorking;

        
        public event EventHandler StatusChangedEvent;
        
        /// <summary>
        /// Shared by all instances, and Interlocked.Increment gives each one a distinct Id starting
        /// at 1, even when instances are created on several threads.
        /// </summary>
        private static int _currentId;

        public ClientStatus Status
        {
            get => _status;
            private set
            {
                // Setting the same status again raises nothing, so handlers see only real
                // transitions.
                var changed = _status != value;
                _status = value;

                if (changed)
                    StatusChangedEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        public TcpClient Client { get; private set; }

        public bool AutoReconnectEnabled { get; set; }

        public int ReconnectionTryCount { get; private set; }

        public int ReconnectDelay { get; set; }

        public bool GenerateExceptions { get; set; }

        public bool IsReconnectionWorking { get; private set; }

        public bool AutoReceiveEnabled { get; }

        public int BufferSize { get; set; }

        public int Id { get; }

        public Task<bool> ReconnectionTask { get; private set; }

        public NetClientSlim(bool autoReceiveEnabled = false, int bufferSize = 1024)
            : this(new TcpClient(), autoReceiveEnabled, bufferSize)
        {
        }

        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        /// <exception cref="SocketException">
        ///     An error occurred when attempting to access the socket. See the Remarks section
        ///     for more information.
        ///     <see cref="SocketException.ErrorCode"></see>
        ///     contains more detailed information about the specific socket error.
        /// </exception>
        public NetClientSlim(TcpClient client, bool autoReceiveEnabled = false, int bufferSize = 1024)
        {
            Id = Interlocked.Increment(ref _currentId);
            // _status starts as the enum's first member, IsWorking, so this assignment counts as a
            // change, but no handler can be subscribed yet inside the constructor.
            Status = ClientStatus.Stopped;
            AutoReconnectEnabled = true;
            IsReconnectionWorking = false;
            GenerateExceptions = true;
            ReconnectDelay = 1000;
            ReconnectionTryCount = 0;

            AutoReceiveEnabled = autoReceiveEnabled;
            BufferSize = bufferSize;

            Client = client;

            // A client that is already connected, such as one accepted by a listener, goes
            // straight to IsWorking.
            if (Client.Connected)
                OnConnect();
        }

        public void Stop()
        {
            Stop(NetStoppedReason.Manually);
        }

        protected void Stop(NetStoppedReason reason)
        {
            // Only a client in IsWorking is stopped here; in Connecting or Stopped this does
            // nothing, so it does not end a reconnection loop.
            if (!IsWorking)
                return;

            OnStop();            
        }

        private void OnStop()
        {
            // The stream is null until the first OnConnect, which is why it is checked for null.
            _networkStream?.Close();
            Client.Close();

            Status = ClientStatus.Stopped;
        }

        private void OnConnect()
        {
            _networkStream = Client.GetStream();
            Status = ClientStatus.IsWorking;
            // Each connection, including one made by Connect or a reconnect, gets its own listener;
            // it exits when Client disconnects.
            if (AutoReceiveEnabled)
                Task.Factory.StartNew(LocalClientListener, TaskCreationOptions.LongRunning);
            ConnectEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Connects to remote host asynchronously</summary>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public async Task<bool> Connect(string host, int port)
        {
            return await Connect(host, port, CancellationToken.None);
        }

        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public async Task<bool> Connect(string host, int port, CancellationToken token)
        {
            switch (Status)
            {
                case ClientStatus.IsWorking:
                    throw new InvalidOperationException("Can't connect because client is already working");
                case ClientStatus.Connecting:
                    throw new InvalidOperationException("Can't connect because client is already connecting");
            }

            RemoteHost = host;
            RemotePort = port;
            
            // Whatever client is held is closed, even if it is already closed, before a new
            // TcpClient replaces it. Status passes through Stopped on the way to Connecting.
            OnStop();
            Client = new TcpClient();
            Status = ClientStatus.Connecting;
            Exception exception = null;

            try
            {
                await Client.ConnectAsync(host, port, token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            // Success is judged by Connected rather than by the absence of an exception.
            if (Client.Connected)
            {
                OnConnect();
                return true;
            }

            // With auto reconnect on, the failed attempt turns into a background reconnect loop
            // and Status stays Connecting; a cancelled attempt does not.
            if (AutoReconnectEnabled && !token.IsCancellationRequested)
                StartReconnectionIfNeeded();
            else
                OnStop();

            // The caught connect error is rethrown when GenerateExceptions is on, even though
            // reconnection may already be running in the background.
            if (GenerateExceptions)
                throw exception;

            return false;
        }

        public void StartReconnectionIfNeeded()
        {
            lock (_reconnectionLock)
            {
                // The lock and IsReconnectionWorking allow one loop at a time: when several
                // failing reads and writes call this together, the first starts Reconnection and
                // the rest return. With auto reconnect off, this returns without stopping
                // anything, so the connection keeps its current status.
                if (!AutoReconnectEnabled || IsReconnectionWorking)
                    return;

                OnStop();

                IsReconnectionWorking = true;
                // Starting from IsWorking, this raises StatusChangedEvent twice: once for Stopped
                // from OnStop and once for Connecting.
                Status = ClientStatus.Connecting;
                // StopReconnection awaits this task to know when the loop has ended.
                ReconnectionTask = Task.Run(Reconnection);
            }
        }

        private async Task LocalClientListener()
        {
            var buffer = new byte[BufferSize];

            while (Client.Connected)
            {
                // A changed BufferSize takes effect before the next read, e.g. 1024 to 4096.
                if (BufferSize != buffer.Length)
                    buffer = new byte[BufferSize];

                try
                {
                    var readCount = await _networkStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    if (readCount == 0)
                    {
                        // The listener stops the client instead of calling
                        // StartReconnectionIfNeeded, so a connection it sees closing goes to
                        // Stopped without reconnecting.
                        Stop(NetStoppedReason.Remote);
                        break;
                    }

                    // Handlers get a new array of exactly readCount bytes, so the next read can
                    // overwrite the reused buffer without affecting them.
                    var responseBuffer = new byte[readCount];
                    Array.Copy(buffer, 0, responseBuffer, 0, readCount);

                    DataReadEvent?.Invoke(this, responseBuffer);
                }
                catch (Exception ex)
                {
                    // An exception thrown by a DataReadEvent handler also lands here, so it is
                    // reported and the connection is stopped.
                    ReceiveExceptionOccuredEvent?.Invoke(this, ex);
                    Stop(NetStoppedReason.Exception);
                    break;
                }
            }
        }

        protected async Task<bool> Reconnection()
        {
            while (IsReconnectionWorking)
            {
                // Counts every attempt for the life of the instance, and only the constructor sets
                // it to 0.
                ReconnectionTryCount++;
                // The delay comes before each attempt, so with the default 1000 ms the first retry
                // happens about a second after the failure.
                await Task.Delay(ReconnectDelay).ConfigureAwait(false);

                // Each attempt uses a new TcpClient, and the previous one, whether failed or never
                // connected, is closed first.
                _networkStream?.Close();
                Client.Close();

                Client = new TcpClient();

                try
                {
                    await Client.ConnectAsync(RemoteHost, RemotePort).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // ignored
                }

                if (Client.Connected)
                {
                    // OnConnect runs while IsReconnectionWorking is still true, so a
                    // StartReconnectionIfNeeded call from a ConnectEvent handler returns without
                    // effect.
                    OnConnect();
                    IsReconnectionWorking = false;
                    return true;
                }
            }

            // Reached only after StopReconnection clears the flag, and the result tells whether
            // the last attempt connected.
            IsReconnectionWorking = false;
            return Client.Connected;
        }

        public async Task StopReconnection()
        {
            // stop if not working                
            if (!IsReconnectionWorking)
            {
                OnStop();
                return;
            }

            // The loop checks this flag between steps, so the await below can last up to one
            // ReconnectDelay plus one connect attempt.
            IsReconnectionWorking = false;

            // wait for reconnection to be stopped
            await ReconnectionTask.ConfigureAwait(false);
            // This runs even when the final attempt succeeded, so the client always ends Stopped.
            OnStop();
        }

        /// <exception cref="Exception"><c>Exception</c>.</exception>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public int Read([NotNull] byte[] buffer)
        {
            return Read(buffer, 0, buffer.Length);
        }
        /// <exception cref="Exception"><c>Exception</c>.</exception>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public int Read([NotNull] byte[] buffer, int offset, int count)
        {        
            try
            {            
                var readCount = _networkStream.Read(buffer, offset, count);
                // Zero bytes means the remote side closed, so reconnection starts and 0 is still
                // returned.
                if (readCount == 0)
                    StartReconnectionIfNeeded();
                return readCount;
            }
            catch (Exception)
            {                
                StartReconnectionIfNeeded();              
                if (GenerateExceptions)
                    throw;
                // With GenerateExceptions off, an error and a closed connection both return 0.
                return 0;
            }
        }

        /// <exception cref="Exception"><c>Exception</c>.</exception>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public async Task<int> ReadAsync([NotNull] byte[] buffer)
        {
            return await ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
        }
        /// <exception cref="Exception"><c>Exception</c>.</exception>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public async Task<int> ReadAsync([NotNull] byte[] buffer, int offset, int count)
        {
            try
            {
                var result = await _networkStream.ReadAsync(buffer, offset, count).ConfigureAwait(false);
                if (result == 0)
                    StartReconnectionIfNeeded();
                return result;
            }
            catch (Exception)
            {
                StartReconnectionIfNeeded();
                if (GenerateExceptions)
                    throw;
                return 0;
            }
        }

        /// <exception cref="Exception"><c>Exception</c>.</exception>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public int ReadExactBytesCount([NotNull] byte[] buffer)
        {
            return ReadExactBytesCount(buffer, 0, buffer.Length);
        }        
        /// <exception cref="Exception"><c>Exception</c>.</exception>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public int ReadExactBytesCount([NotNull] byte[] buffer, int offset, int count)
        {
            var additionalOffset = 0;

            // Reads until count bytes are in place. For example, count 10 with reads of 4 then 6
            // moves the offset to 4 and then 10, and returns 10. If the peer closes after the
            // first 4 bytes, reconnection starts and 4 is returned, so callers compare the result
            // with count. A count of 0 returns 0 without reading.
            while (count - additionalOffset != 0)
            {
                // Unlike Read, stream errors are not caught here and reach the caller whatever
                // GenerateExceptions is set to.
                var readCount = _networkStream.Read(buffer, offset + additionalOffset, count - additionalOffset);

                if (readCount == 0)
                {
                    StartReconnectionIfNeeded();
                    return additionalOffset;
                }

                additionalOffset += readCount;
            }

            return additionalOffset;
        }

        /// <exception cref="Exception"><c>Exception</c>.</exception>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public async Task<int> ReadExactBytesCountAsync([NotNull] byte[] buffer)
        {
            return await ReadExactBytesCountAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
        }        
        /// <exception cref="Exception"><c>Exception</c>.</exception>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public async Task<int> ReadExactBytesCountAsync([NotNull] byte[] buffer, int offset, int count)
        {
            var additionalOffset = 0;

            // Same loop as ReadExactBytesCount, awaiting each read, and stream errors likewise
            // reach the caller.
            while (count - additionalOffset != 0)
            {
                var readCount =
                    await _networkStream.ReadAsync(buffer, offset + additionalOffset, count - additionalOffset)
                    .ConfigureAwait(false);

                if (readCount == 0)
                {
                    StartReconnectionIfNeeded();
                    return additionalOffset;
                }

                additionalOffset += readCount;
            }

            return additionalOffset;
        }

        /// <exception cref="Exception"><c>Exception</c>.</exception>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public bool Write([NotNull] byte[] buffer)
        {
            return Write(buffer, 0, buffer.Length);
        }        
        /// <exception cref="Exception"><c>Exception</c>.</exception>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public bool Write([NotNull] byte[] buffer, int offset, int count)
        {           
            try
            {
                _networkStream.Write(buffer, offset, count);
            }
            catch (Exception)
            {               
                // A failed write starts reconnection, then rethrows or returns false depending on
                // GenerateExceptions.
                StartReconnectionIfNeeded();
                if (GenerateExceptions)
                    throw;
                return false;
            }

            return true;
        }

        /// <exception cref="Exception"><c>Exception</c>.</exception>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public async Task<bool> WriteAsync([NotNull] byte[] buffer)
        {
            return await WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
        }        
        /// <exception cref="Exception"><c>Exception</c>.</exception>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public async Task<bool> WriteAsync([NotNull] byte[] buffer, int offset, int count)
        {
            try
            {
                await _networkStream.WriteAsync(buffer, offset, count).ConfigureAwait(false);                
            }
            catch (Exception)
            {               
                StartReconnectionIfNeeded();
                if (GenerateExceptions)
                    throw;
                return false;
            }

            return true;
        }
    }
}
