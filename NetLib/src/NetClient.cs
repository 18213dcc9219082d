/*
 * Connects to a TCP server and relays received bytes through a NetStream, with optional automatic
 * reconnection. Connect builds a new TcpClient and NetStream each time and subscribes to the
 * stream's events. When the stream stops, StreamStopEvent passes its reason to Stop, which closes
 * the socket, may start a background Reconnect loop, and then raises DisconnectEvent.
 * ConnectInCycleAsync is a separate retry loop for the first connection, driven by the _connecting
 * flag. Two AutoResetEvents let callers wait for the next received chunk or the next successful
 * reconnect.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using SharpExtensions;

namespace NetLib
{
    public class NetClient
    {
        public NetStream Stream { get; private set; }

        public System.Net.Sockets.TcpClient Client => _tcp;
        
        public bool IsReconnectRunning { get; private set; }


        public string RemoteHost { get; private set; }

        public int RemotePort { get; private set; }

        public bool IsWorking { get; private set; }

        public event EventHandler<byte[]> DataReceivedEvent;


        public event EventHandler ConnectEvent;

        public event EventHandler ReconnectFailEvent;

        public event NetStreamStoppedEventHandler DisconnectEvent;
        private System.Net.Sockets.TcpClient _tcp;
        private readonly AutoResetEvent _dataReceivedEvent;
        /// <summary>
        /// Holds only the most recent chunk, so a chunk that was not fetched in time is
        /// overwritten.
        /// </summary>
        private byte[] _lastReceivedData;
        private bool _connecting;
        private Task _connectTask;
        private readonly AutoResetEvent _reconnectSuccessEvent;

        /// <summary>The milliseconds to wait between reconnections</summary>
        public int ReconnectDelayMilliseconds { get; set; }
        /// <summary>Holds the value whether to try to reconnect automatically if the connection 
        /// to the server has been closed remotely</summary>
        public bool AutoReconnectEnabled { get; set; }

        public NetClient()
        {
            _dataReceivedEvent = new AutoResetEvent(false);
            _reconnectSuccessEvent = new AutoResetEvent(false);
            IsReconnectRunning = false;

            IsWorking = false;
            AutoReconnectEnabled = true;
            ReconnectDelayMilliseconds = 200;
        }

        /// <exception cref="Exception"><c>Exception</c>.</exception>
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public void Connect([NotNull] string host, int port)
        {
            // Stopping with reason Manually keeps ReconnectIfNeeded from starting a reconnect for
            // the connection being replaced.
            if (IsWorking)
                Stop(NetStoppedReason.Manually);

            RemoteHost = host;
            RemotePort = port;

            _tcp = new System.Net.Sockets.TcpClient();
            try
            {
                _tcp.Connect(host, port);
            }
            catch
            {
                // On failure the new TcpClient is closed, IsWorking stays false, and Stream still
                // refers to whatever the previous connection left.
                _tcp.Close();
                throw;
            }

            IsWorking = true;

            Stream = new NetStream(_tcp.GetStream(), _tcp.Client.RemoteEndPoint);
            Stream.DataReceivedEvent += StreamDataReceivedEvent;
            Stream.StopEvent += StreamStopEvent;
            Stream.Start();
            // ConnectEvent fires once the new stream runs, so Send from inside the handler uses it.
            ConnectEvent?.Invoke(this, EventArgs.Empty);
        }

        public async Task ConnectInCycleAsync([NotNull] string host, int port)
        {
            if (_connecting)
                await StopConnectingAsync();

            _connecting = true;
            // StartNew with an async lambda returns a Task of Task; Unwrap makes _connectTask end
            // only when the loop ends.
            _connectTask = Task.Factory.StartNew(async () =>
            {
                while (_connecting)
                {
                    // The first attempt happens at once and a delay follows each failure, so with
                    // the default 200 ms, three failures followed by a success spend about 600 ms
                    // waiting.
                    if (TryConnect(host, port))
                        return;

                    ReconnectFailEvent?.Invoke(this, EventArgs.Empty);

                    if (_connecting)
                        await Task.Delay(ReconnectDelayMilliseconds);
                }
            }, TaskCreationOptions.LongRunning).Unwrap();

            await _connectTask;
        }

        public async Task StopConnectingAsync()
        {
            // The loop checks the flag only between steps, so this await can last up to one
            // connect attempt plus one delay.
            _connecting = false;
            if (_connectTask != null)
                await _connectTask;
        }

        public bool TryConnect([NotNull] string host, int port)
        {
            try
            {
                Connect(host, port);
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        public void Stop()
        {
            Stop(NetStoppedReason.Manually);
        }

        protected void Stop(NetStoppedReason reason)
        {
            if (!IsWorking)
                return;

            // Cleared first, so the StopEvent that Stream.Stop raises re-enters here and returns at
            // once instead of stopping and reporting a second time.
            IsWorking = false;
            Stream.Stop();
            _tcp.Close();

            // Reconnection starts before DisconnectEvent is raised, so when handlers run, a
            // reconnect may already be under way.
            ReconnectIfNeeded(reason);

            DisconnectEvent?.Invoke(this, new NetStreamStoppedEventArgs(reason));
        }

        protected void ReconnectIfNeeded(NetStoppedReason reason)
        {
            if (!AutoReconnectEnabled)
            {
                IsReconnectRunning = false;
                return;
            }
            
            // A manual stop, including the one Connect makes when it replaces a live connection,
            // clears IsReconnectRunning and never starts a reconnect.
            if (reason == NetStoppedReason.Manually)
            {
                IsReconnectRunning = false;
                return;
            }

            if (!IsReconnectRunning)
            {
                // A success signalled earlier with no waiter must not end a wait for this reconnect.
                _reconnectSuccessEvent.Reset();
                IsReconnectRunning = true;
                // IsReconnectRunning is set before the task starts, so a second stop while the
                // loop runs does not start another one.
                Task.Run(() => Reconnect());
            }
        }

        private async Task Reconnect()
        {
            // IsWorking is false while this loop runs, so Stop() returns before it reaches
            // ReconnectIfNeeded. Clearing AutoReconnectEnabled is what ends the loop from outside.
            while (AutoReconnectEnabled && IsReconnectRunning)
            {
                if (TryConnect(RemoteHost, RemotePort))
                {
                    IsReconnectRunning = false;
                    // An auto-reset event releases one waiter, so when several threads are in
                    // WaitForReconnect, only one of them returns per success.
                    _reconnectSuccessEvent.Set();
                    return;
                }

                ReconnectFailEvent?.Invoke(this, EventArgs.Empty);
                await Task.Delay(ReconnectDelayMilliseconds);
            }
        }
  
        public async Task<byte[]> GetNextReceivedDataAsync()
        {        
            // Awaits the same signal through ToTask and returns the newest chunk in the same way.
            await _dataReceivedEvent.ToTask();
            return _lastReceivedData;
        }
        public byte[] GetNextReceivedData()
        {         
            // If chunks arrived since the last wait, the event is already set, so this returns at
            // once with the newest chunk. For example, when two chunks arrive before the call,
            // only the second is returned, and the next call waits for new data.
            _dataReceivedEvent.WaitOne();            
            return _lastReceivedData;
        }

        public void WaitForReconnect()
        {          
            // Returns at once when the client is connected and no reconnect is running. It throws
            // when neither holds, since no success would ever signal the wait.
            if (IsReconnectRunning == false)
            {
                if (!IsWorking)
                    throw new Exception("Reconnect is not running and client is not connected");
                return;
            }
            _reconnectSuccessEvent.WaitOne();
        }
        
        public async Task WaitForReconnectAsync()
        {
            if (IsReconnectRunning == false)
            {
                if (!IsWorking)
                    throw new Exception("Reconnect is not running and client is not connected");
                return;
            }

            await _reconnectSuccessEvent.ToTask();
        }
        
        public void Send([NotNull] byte[] data)
        {
            // Stream is null until the first successful Connect, so Send and SendAsync throw
            // before then, while TrySend and TrySendAsync check for null and return false.
            Stream.Send(data);
        }

        public bool TrySend(byte[] data)
        {
            return Stream == null ? false : Stream.TrySend(data);
        }

        public async Task SendAsync([NotNull] byte[] data)
        {
            await Stream.SendAsync(data);
        }

        public async Task<bool> TrySendAsync(byte[] data)
        {
            var result = Stream != null;
            if (result)
                result = await Stream.TrySendAsync(data);

            return result;
        }

        protected virtual void StreamDataReceivedEvent(object sender, byte[] e)
        {
            // The chunk is stored before the event is set, so a waiter released by the set reads
            // this chunk.
            _lastReceivedData = e;
            DataReceivedEvent?.Invoke(this, e);
            _dataReceivedEvent.Set();
        }

        protected void StreamStopEvent(object sender, NetStreamStoppedEventArgs e)
        {
            Stop(e.Reason);
        }
    }
}
