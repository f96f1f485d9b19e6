/*
 * Serves clients through a NetworkListener on the configured native endpoint, logging connects and
 * disconnects and handing received messages to the base server, apart from ClientInfo messages,
 * which rename the sending node. The listener starts and stops with the server and follows role
 * changes: Standby stops it, any other role starts it.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using OrigoDB.Core;
using System.Net.Sockets;
using System.Linq;
using OrigoDB.Core.Logging;
using OrigoDB.Enterprise.Networking;
using OrigoDB.Enterprise.Configuration;

namespace OrigoDB.Enterprise.Networking.Server
{
    public class NativeServer : Server
	{
        static readonly ILog _log = LogProvider.Factory.GetLog(MethodBase.GetCurrentMethod().DeclaringType);
	    readonly NetworkListener _clientListener = new  NetworkListener();

        public Dictionary<NetworkNode, int> GetClientsCount()
        {
             // Groups nodes by Name and keys each group by its first node: nodes named a, a, b
             // give two entries with counts 2 and 1.
             return _clientListener.Clients.GroupBy(c => c.Name).ToDictionary(c => c.First(), c => c.Count());
        }

	    public NativeServer(DbConfiguration config)
            :base(config)
        {
            _clientListener.ClientConnectedEvent += OnClientConnectedEvent;
			_clientListener.ClientDisconnectedEvent += OnClientDisconnectedEvent;
	        _clientListener.NewMessageEvent += NetworkListenerNewMessageEvent;
			_clientListener.ClientInfoUpdatedEvent += OnClientInfoUpdatedEvent;
        }

        private void OnClientInfoUpdatedEvent(NetworkNode client)
        {
        }

        private void NetworkListenerNewMessageEvent(NetworkNode node, NetworkMessage message)
        {
            if (message is ClientInfo)
            {
                // The new name goes to Info.Name if the node has Info, otherwise it replaces the
                // remote address.
                node.Name = (string) message.Payload;
            }
            else
                FireNewMessageEvent(node, message);
        }

        private void OnClientDisconnectedEvent(NetworkNode client)
        {
            _log.Debug("Client disconnected : " + client.Name);
            // The listener removes the node before raising this event, so the count excludes it.
            int connections = _clientListener.Clients.Count(c => c.Name == client.Name);
            _log.Debug("{0} have {1} connections left", client.Name, connections);
        }

        private void OnClientConnectedEvent(NetworkNode client)
        {
            _log.Debug("Client connected : " + client.Name);
        }

        public override void Start()
        {
			if (State == ServerState.Active)
			    return;
            base.Start();
            _clientListener.Start(_config.NativeEndpoint);
            _log.Info("Listening @ " + _config.NativeEndpoint);
        }

        public override void Stop()
        {
            if (State == ServerState.Inactive) return;
            base.Stop();
            // shutdown: false stops accepting but leaves existing client connections running.
            _clientListener.Stop(shutdown: false);
        }

		protected override void OnStateChanged()
		{
					_log.Debug(this.State.ToString());
				}

		public override void RoleChanged(ServerRole newRole)
		{
			if (newRole == ServerRole.Standby)
				Stop();
			else
				Start();
		}
	}
}
