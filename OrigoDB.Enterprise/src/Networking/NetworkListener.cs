/*
 * Accepts TCP connections in a loop on a pool thread, wraps each in a NetworkNode, and relays that
 * node's connect, disconnect, message and info events to its own subscribers. A node joins Clients
 * only when its own read loop reports it connected, and leaves when it reports a disconnect; both
 * changes run under a lock on the Clients list. Stop interrupts the accept loop and, by default,
 * completes each client's queue and empties the list.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace OrigoDB.Enterprise.Networking
{
    internal class NetworkListener
    {
        /// <summary>
        /// Read and changed from several threads; code touching it here locks the list object
        /// itself.
        /// </summary>
        public List<NetworkNode> Clients { get; set; }

        public string Host
        {
            get { return Listener.Server.LocalEndPoint.ToString(); }
        }

        public event HandleMessage<NetworkNode, NetworkMessage> NewMessageEvent; //clients, servers are notified
        public event ClientConnected ClientConnectedEvent; //clients, servers are notified
        public event ClientDisconnected ClientDisconnectedEvent;
        public event ClientInfoUpdated ClientInfoUpdatedEvent;
        protected TcpListener Listener;
        /// <summary>
        /// Volatile so the accept loop on the pool thread sees Stop clearing it without a lock.
        /// </summary>
        private volatile bool _active;

        public void OnClientInfoUpdatedEvent(NetworkNode client)
        {
            // Holding the list lock during the callback keeps Clients from changing while handlers
            // run.
            lock (Clients)
            {
                var handler = ClientInfoUpdatedEvent;
                if (handler != null) handler(client);
            }
        }

        public void OnHandleMessageEvent(NetworkNode client, NetworkMessage message)
        {
            var handler = NewMessageEvent;
            if (handler != null) handler(client, message);
        }

        public NetworkListener()
        {
            Clients = new List<NetworkNode>();
        }

        public void Start(Endpoint endpoint)
        {
            if (_active)
                throw new System.InvalidOperationException(
                    "The server is already active, Call \"Stop\" first.");

            _active = true;
            Listener = endpoint.CreateListener();
            Listener.Start();
            // The accept loop blocks, so it runs on a pool thread and Start returns at once.
            System.Threading.ThreadPool.QueueUserWorkItem(StartListening);
        }

        public void Stop(bool force = false, bool shutdown = true)
        {
            if (!_active) return;
            _active = false;

            if (force)
                Listener.Server.Close(0);

            // A blocked AcceptTcpClient then fails with a SocketException; StartListening returns
            // quietly only when its code is Interrupted.
            Listener.Stop();
            if (!shutdown) return;
         
            // Shutdown only completes each node's queue; their write loops then end and raise
            // disconnects, which wait on this lock and, finding the list cleared, fire no
            // ClientDisconnectedEvent.
            lock (Clients)
            {
                foreach (NetworkNode client in Clients)
                    client.Shutdown();

                Clients.Clear();
            }
        }

        private void StartListening(object state)
        {
            try
            {
                while (_active)
                {
                    TcpClient tcpClient = Listener.AcceptTcpClient();
                    // Handlers are attached before Start so the connect event raised by the node's
                    // read loop is not missed.
                    var client = new NetworkNode {Connection = tcpClient};

                    client.NewMessageEvent += OnHandleMessageEvent;
                    client.ClientDisconnectedEvent += OnClientDisconnectedEvent;
                    client.ClientConnectedEvent += OnClientConnectedEvent;
                    client.ClientInfoUpdatedEvent += OnClientInfoUpdatedEvent; //fire Listener ClientInfoUpdated

                    client.Start();
                }
            }
            catch (SocketException e)
            {
                if (e.SocketErrorCode == SocketError.Interrupted)
                    return;
                throw;
            }
        }

        private void OnClientConnectedEvent(NetworkNode client)
        {
            lock (Clients)
            {
                if (Clients.Contains(client)) return;
                Clients.Add(client);
                var handler = ClientConnectedEvent;
                if (handler != null) handler(client);
            }
        }

        private void OnClientDisconnectedEvent(NetworkNode client)
        {
            // Detaching first keeps any later events from this node away from the listener.
            client.ClientConnectedEvent -= OnClientConnectedEvent;
            client.ClientDisconnectedEvent -= OnClientDisconnectedEvent;
            client.NewMessageEvent -= OnHandleMessageEvent;
            client.ClientInfoUpdatedEvent -= OnClientInfoUpdatedEvent;
            lock (Clients)
            {
                if (Clients.Contains(client))
                {                  
                    Clients.Remove(client);
                    var handler = ClientDisconnectedEvent;
                    if (handler != null) handler(client);
                }
                //It may already be closed if removed by Stop
                if (client.Connection.Connected)
                    client.Connection.Client.Close(0);
            }
        }
    }
}
