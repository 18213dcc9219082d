/*
 * Listens on an IP address and port, and a long-running Work loop raises ConnectEvent with each
 * accepted TcpClient. Stop clears IsWorking and closes the listener, which makes the pending
 * accept fail. Work then completes _stopWorkCompletionSource, which Stop awaits before raising
 * StopEvent.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace NetLib
{
    public class NetConnectionServer
    {
        private TcpListener _tcp;
        private TaskCompletionSource<object> _stopWorkCompletionSource;

        public event EventHandler<TcpClient> ConnectEvent;

        public event EventHandler StartEvent;

        public event EventHandler StopEvent;

        public bool IsWorking { get; private set; }
        public string Host { get; private set; }
        public int Port { get; private set; }

        public NetConnectionServer()
        {
            IsWorking = false;
        }

        /// <exception cref="InvalidOperationException"></exception>
        public void Start(string host, int port)
        {
            if (IsWorking)
                return;

            _stopWorkCompletionSource = new TaskCompletionSource<object>();
            // IPAddress.Parse accepts only a literal address, so a host name throws and TryStart
            // returns false.
            _tcp = new TcpListener(IPAddress.Parse(host), port);
            // Started before IsWorking is set, so a port in use leaves the server stopped.
            _tcp.Start();
            IsWorking = true;
            Host = host;
            Port = port;

            Task.Factory.StartNew(Work, TaskCreationOptions.LongRunning);
            StartEvent?.Invoke(this, EventArgs.Empty);
        }

        public bool TryStart(string host, int port)
        {
            try
            {
                Start(host, port);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
        
        public async Task Stop()
        {
            if (!IsWorking)
                return;
            
            IsWorking = false;
            // Closing the socket is what unblocks the pending AcceptTcpClientAsync in Work.
            _tcp.Server.Close();
            _tcp.Stop();

            await _stopWorkCompletionSource.Task;

            StopEvent?.Invoke(this, EventArgs.Empty);
        }

        private async Task Work()
        {           
            while (IsWorking)
            {
                try
                {
                    var client = await _tcp.AcceptTcpClientAsync();
                    // A ConnectEvent handler that throws falls into the catch below and ends the
                    // server.
                    ConnectEvent?.Invoke(this, client);
                }
                catch (Exception)
                {
                    // This completes before Stop() is called, because Stop awaits this task. When
                    // Stop started the shutdown, IsWorking is already false and that call returns
                    // at once.
                    _stopWorkCompletionSource.SetResult(null);
                    Stop();
                    return;
                }
            }
            _stopWorkCompletionSource.SetResult(null);
        }

    }
}
