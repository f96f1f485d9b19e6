/*
 * Accepts sync connections from other nodes while this node is master and replicates executed
 * commands to them. A network listener tracks connected clients; its events keep a cluster
 * description (master endpoint plus slave endpoints) current and set which clients must confirm
 * each command, according to the configured SlaveSync mode. ReplicateToSlaves queues a command for
 * some clients and, for the synchronous ones, waits for a response with the matching id,
 * disconnecting any client that does not answer correctly. The listener runs only while the role
 * is Master, driven by RoleChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OrigoDB.Enterprise.Configuration;
using OrigoDB.Enterprise.Networking.Server;
using OrigoDB.Core;
using OrigoDB.Enterprise.Networking.Messages;
using OrigoDB.Core.Logging;
using System.Threading.Tasks;
using System.Threading;

namespace OrigoDB.Enterprise.Networking.Server
{
    public class MasterServer : Server
    {

        private readonly NetworkListener _networkListener = new NetworkListener();

        /// <summary>
        /// Replaced wholesale by UpdateClusterInformation, and also set from outside when cluster
        /// info arrives in a message.
        /// </summary>
        public ClusterInfo ClusterInformation { get; set; }
        /// <summary>
        /// Returns the listener's own list, so changes in connections are seen without copying.
        /// </summary>
        public List<NetworkNode> NetworkNodes
        {
            get
            {
                return _networkListener.Clients;
            }
        } 

        public MasterServer(DbConfiguration config)
            : base(config)
        {
            ClusterInformation = new ClusterInfo();
            _networkListener.ClientConnectedEvent += OnClientConnectedEvent;
            _networkListener.ClientDisconnectedEvent += OnClientDisconnectedEvent;
            _networkListener.NewMessageEvent += FireNewMessageEvent;
            _networkListener.ClientInfoUpdatedEvent += OnClientInfoUpdatedEvent;
        }

        /// <summary>
        /// Only a slave's updated info changes the cluster description, since standbys are not
        /// listed as slaves.
        /// </summary>
        private void OnClientInfoUpdatedEvent(NetworkNode client)
        {
            // Net work changes must propagate to Role servers
            if (client.Info.Role == ServerRole.Slave)
            {
                UpdateClusterInformation();
            }
        }

        private void OnClientDisconnectedEvent(NetworkNode client)
        {
            _log.Info("Client({0}) disconnected", client.Name);
            UpdateClusterInformation();
            // Recomputes sync flags after the list shrinks, for example so that in First mode a
            // new client at index 0 becomes synchronous.
            UpdateSync();
        }

        private void OnClientConnectedEvent(NetworkNode client)
        {
            _log.Info("Client({0}) connected", client.Name);
            UpdateSync();
        }

        public void UpdateSync()
        {
            // Without this check, First mode would throw on NetworkNodes[0] for an empty list.
            if(NetworkNodes.Count == 0)
            {
                return;
            }
            
            // Custom is not handled here, so in that mode the flags stay whatever was set
            // elsewhere.
            switch (_config.SlaveSync)
            {
               case SlaveSync.All:
                    NetworkNodes.ForEach(n => n.Sync = true);
                    break;
                case SlaveSync.First:
                    NetworkNodes.ForEach(n => n.Sync = false);
                    NetworkNodes[0].Sync = true;
                    break;
                case SlaveSync.None:
                    NetworkNodes.ForEach(n => n.Sync = false);
                    break;
            }
        }

        private void UpdateClusterInformation()
        {
            // A new Guid on each rebuild lets receivers tell one cluster description from another.
            var newClusterInformation = new ClusterInfo { Id = Guid.NewGuid(), MasterHost = _config.NativeEndpoint.Host, MasterPort = _config.NativeEndpoint.Port };

            foreach (var node in NetworkNodes.Where(n => n.Info.Role == ServerRole.Slave))
            {
                newClusterInformation.Slaves.Add(node.Info.NativeEndpoint.Host, node.Info.NativeEndpoint.Port);
            }

            // Queued to every client, standbys included, even though only slaves are listed.
            _networkListener.Clients.ForEach(n => n.Messages.Add(new NetworkMessage { Payload = newClusterInformation }));

            ClusterInformation = newClusterInformation;
            _log.Info("New cluster");
        }

        /// <summary>
        /// Starts the CentralRoleServer, starts accepting connections from Slave/Standby servers.
        /// </summary>
        public override void Start()
        {
            if (State != ServerState.Inactive) return;

            _networkListener.Start(_config.LocalSyncEndpoint);
            _log.Info("Listening @ " + _config.LocalSyncEndpoint);
            base.Start();
        }

        /// <summary>
        /// Stops the CentralRoleServer, all slaves and standbys will be disconnected.
        /// </summary>
        public override void Stop()
        {
            if (State == ServerState.Inactive) return;

            base.Stop();
            _networkListener.Stop(false, true);
        }

        protected override void OnStateChanged()
        {
            _log.Debug(State.ToString());
        }

        /// <summary>
        /// Performs switchover with speciifed node
        /// 
        /// </summary>
        /// <param name="node">The node to switchover with</param>
        public void SwitchOver(NetworkNode node)
        {
            node.Messages.Add(new SwitchoverRequest());
        }

        public override void RoleChanged(ServerRole newRole)
        {
            // Only a master accepts sync connections; each other role stops the listener and
            // disconnects its clients.
            if (newRole == ServerRole.Slave || newRole == ServerRole.Standby || newRole == ServerRole.Standalone)
            {
                Stop();
            }
            else
            {
                // Start returns at once when already active, so repeated master role changes are
                // harmless.
                Start();
            }
        }

        /// <summary>
        /// Executes a command on all slaves syncronously. Execution of this method blocks until all 
        /// slaves have confirmed execution of the command and assumes no new executions are performed
        /// on the central server after this command was persisted.
        /// </summary>
        public void ReplicateToSlaves(CommandExecutionRequest message)
        {
            List<NetworkNode> nodes;
            // Locking the client list keeps connects and disconnects from changing membership
            // while a command is being replicated.
            lock (_networkListener.Clients)
            {
                // Copied into a new list so that the synchronous calls below work on a fixed set
                // of nodes.
                nodes = _networkListener.Clients.Where(c => c.State == NodeState.Connected).ToList();

                // On startup no clients are connected but the master server should accept commands
                if (nodes.Count == 0)
                {
                    return;
                }

                _log.Debug("Executing command(id:{0}) on slaves", message.Id);

                if (_config.SlaveSync == SlaveSync.Custom)
                {
                    // Synchronous nodes are confirmed first; the others only get the command
                    // queued after all of those have answered.
                    ReplicateWithSync(nodes.Where(c => c.Sync), message);
                    Parallel.ForEach(nodes.Where(c => !c.Sync), n => n.Messages.Add(message));
                }

                else if (_config.SlaveSync == SlaveSync.None)
                {
                    nodes.ForEach(n => n.Messages.Add(message));
                }

                else if (_config.SlaveSync == SlaveSync.First)
                {
                    // Nodes after the first get the command queued before the first connected node
                    // is replicated synchronously, so the call returns once that one node
                    // confirms.
                    nodes.Skip(1).ToList().ForEach(n => n.Messages.Add(message));
                    ReplicateWithSync(new[] { nodes[0] }, message);
                }
                
                else if (_config.SlaveSync == SlaveSync.All)
                {
                    ReplicateWithSync(nodes, message);
                }
            }
        }

        private void ReplicateWithSync(IEnumerable<NetworkNode> nodes, CommandExecutionRequest message)
        {
            Parallel.ForEach(nodes, node =>
                                        {
                                            // Ensure node is up to date on all events except this one

                                            while (node.Messages.Count > 0)
                                            {
                                                Thread.Sleep(10);
                                            }

                                            var response = node.SendAndReceive<CommandExecutionResponse>(message);
                                            // A null response or a different id means the node
                                            // applied something else; for example, sending id 42
                                            // and receiving 41 disconnects it.
                                            if (response != null && response.Id == message.Id)
                                            {
                                                _log.Debug("{0} is in sync", node.Name);
                                            }
                                            else
                                            {
                                                _log.Warn("Disconnecting {0} since it's not in sync", node.Name);
                                                node.Disconnect(true);
                                            }
                                        });
        }

        private static readonly ILog _log = LogProvider.Factory.GetLog(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
