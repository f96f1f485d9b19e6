/*
 * Connects as a client to the configured remote sync endpoint, passing received messages to the
 * base server and stopping when that connection drops. Outgoing messages are only queued onto the
 * connection and written by its write loop. Role changes drive it: Master or Standalone stops it;
 * any other role sends this node's NodeInfo if it is running, or starts it if not.
 */
using System.Net.Sockets;
using System.Reflection;
using OrigoDB.Core;
using OrigoDB.Core.Logging;
using OrigoDB.Enterprise.Networking;
using OrigoDB.Enterprise.Configuration;

namespace OrigoDB.Enterprise.Networking.Server {
	public class SlaveServer : Server {
	    static readonly ILog _log = LogProvider.Factory.GetLog(MethodBase.GetCurrentMethod().DeclaringType);
		public SlaveServer(DbConfiguration config)
			:base(config) {
		}

		public NodeInfo Info { get { return _networkClient.Info; } }

		NetworkClient _networkClient;
		private void DisconnectedEvent(NetworkNode client) {
			Stop();
		}

		private void OnNewMessageEvent(NetworkNode sender, NetworkMessage message) {
			FireNewMessageEvent(sender, message);
		}

		public override void Start() {
			if (State != ServerState.Inactive)
			    return;
			base.Start();
			// CreateClient must return a connected client, since the NetworkClient constructor
			// throws ArgumentException otherwise.
			TcpClient tcpClient = _config.RemoteSyncEndpoint.CreateClient();

			_networkClient = new NetworkClient(tcpClient);
			_networkClient.NewMessageEvent += OnNewMessageEvent;
			_networkClient.ClientDisconnectedEvent += DisconnectedEvent;
			_networkClient.ClientInfoUpdatedEvent += OnClientInfoUpdatedEvent;
			_networkClient.Start();
		}

		private void OnClientInfoUpdatedEvent(NetworkNode client)
		{
		}

		public override void RoleChanged(ServerRole newRole) {
			if (newRole == ServerRole.Master || newRole == ServerRole.Standalone)
			{
				Stop();
				return;
			}
		    
			if (State != ServerState.Inactive)
			{
				var msg = new NetworkMessage { Payload = new NodeInfo(_config) };
				SendMessage(msg);
			}
			else
				Start();
		}	

		public override void Stop() {
			if (State == ServerState.Inactive) return;
			base.Stop();
			if (_networkClient == null) return;
			// Handlers are removed before Shutdown so the disconnect it causes does not call back
			// into Stop.
			_networkClient.NewMessageEvent -= OnNewMessageEvent;
			_networkClient.ClientDisconnectedEvent -= DisconnectedEvent;
			_networkClient.ClientInfoUpdatedEvent -= OnClientInfoUpdatedEvent;
			_networkClient.Shutdown();
			_networkClient = null;
		}

	    protected override void OnStateChanged()
	    {
			_log.Debug(this.State.ToString());
		}

	    public void SendMessage(NetworkMessage message)
	    {
	        // Only queues the message; the NetworkClient's write loop sends it.
	        _networkClient.Messages.Add(message);
	    }
	}
}
