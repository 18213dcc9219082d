/*
 * Builds a server on NetConnectionServer. Each accepted TcpClient is wrapped in a NetClientSlim,
 * kept in a list and hooked so its received bytes come out as DataReadEvent with the sending
 * client attached. The list is copy-on-write under _clientHandlersLock: each change builds a new
 * list and swaps it in, so a ClientHandlers reference taken earlier does not change under its
 * reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace NetLib
{
    public delegate void NetServerDataReadEventHandler(object sender, NetServerDataReadEventArgs e);

    public class NetServerDataReadEventArgs : EventArgs
    {
        public byte[] Data;
        public NetClientSlim ClientHandler;

        public NetServerDataReadEventArgs(byte[] data, NetClientSlim clientHandler)
        {
            Data = data;
            ClientHandler = clientHandler;
        }
    }

    public class NetServer
    {
        public event NetServerDataReadEventHandler DataReadEvent;
        
        public event EventHandler<TcpClient> ConnectEvent;

        public string Host => Server.Host;

        public int Port => Server.Port;

        public bool IsWorking => Server.IsWorking;

        public NetConnectionServer Server { get; private set; }

        public event EventHandler StartEvent;

        public event EventHandler StopEvent;

        public TimeSpan ConnectionDelay { get; private set; }

        public IReadOnlyList<NetClientSlim> ClientHandlers => _clientHandlers;

        private List<NetClientSlim> _clientHandlers;

        private readonly object _clientHandlersLock = new object();
        
        public int BufferSize { get; set; }
        
        public bool AutoReceiveEnabled { get; }

        public NetServer(int bufferSize = 1024, bool autoReceiveEnabled = true)
        {
            BufferSize = bufferSize;
            AutoReceiveEnabled = autoReceiveEnabled;
            Server = new NetConnectionServer();
            Server.ConnectEvent += ServerOnConnectEvent;
            Server.StartEvent += (sender, e) => StartEvent?.Invoke(this, e);
            Server.StopEvent += (sender, e) => StopEvent?.Invoke(this, e);
            ConnectionDelay = TimeSpan.FromSeconds(1);
            _clientHandlers = new List<NetClientSlim>();
        }

        public void RemoveClient(NetClientSlim client)
        {
            // One lock object for every change, since the list itself is replaced on each change.
            lock (_clientHandlersLock)
            {
                // Removing an unknown or already removed client does nothing.
                if (!_clientHandlers.Contains(client))
                    return;

                client.Stop();
                client.DataReadEvent -= ClientHandlerDataReadEvent;

                var clientHandlers = _clientHandlers.ToList();

                clientHandlers.Remove(client);

                _clientHandlers = clientHandlers;
            }
        }
        
        private void ServerOnConnectEvent(object sender, TcpClient client)
        {
            lock (_clientHandlersLock)
            {
                // Accepted clients never get a RemoteHost because Connect is not called on them,
                // so reconnection is off. StartReconnectionIfNeeded then returns at once for them,
                // and they end through the listener's Stop, RemoveClient or server Stop.
                var netClient = new NetClientSlim(client, AutoReceiveEnabled, BufferSize) {AutoReconnectEnabled = false};

                var clientHandlers = _clientHandlers.ToList();
                clientHandlers.Add(netClient);
                _clientHandlers = clientHandlers;

                netClient.DataReadEvent += ClientHandlerDataReadEvent;

                // ConnectEvent is raised inside the lock. A handler that calls RemoveClient on the
                // same thread re-enters the lock, but other threads changing the list wait until
                // the handler returns.
                ConnectEvent?.Invoke(this, client);
            }
        }

        /// <summary>
        /// Virtual, so a subclass can handle the bytes itself instead of, or before, raising
        /// DataReadEvent.
        /// </summary>
        protected virtual void HandleBytes(NetClientSlim clientHandler, byte[] bytes)
        {
            DataReadEvent?.Invoke(this, new NetServerDataReadEventArgs(bytes, clientHandler));
        }

        private void ClientHandlerDataReadEvent(object sender, byte[] bytes)
        {
            var clientHandler = sender as NetClientSlim;

            // Events from any sender other than a NetClientSlim are dropped.
            if (clientHandler == null)
                return;

            HandleBytes(clientHandler, bytes);
        }

        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public bool TryStart(string host, int port)
        {
            return Server.TryStart(host, port);
        }

        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public void Start(string host, int port)
        {            
            Server.Start(host, port);                       
        }

        public async Task Stop()
        {
            // The listener's shutdown starts first so that accepting stops before the list is
            // emptied. It is awaited after the lock, because C# does not allow await inside a lock
            // block.
            var stopTask = Server.Stop();

            lock (_clientHandlersLock)
            {
                // Each client is stopped and detached, and the list is then replaced rather than
                // cleared, leaving earlier snapshots intact.
                foreach (var clientHandler in ClientHandlers)
                {
                    clientHandler.Stop();
                    clientHandler.DataReadEvent -= ClientHandlerDataReadEvent;
                }

                _clientHandlers = new List<NetClientSlim>();
            }

            await stopTask;
        }
    }
}
