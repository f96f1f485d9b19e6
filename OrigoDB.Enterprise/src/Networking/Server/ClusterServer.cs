/*
 * Runs one database node in a cluster and routes its work by role: a master executes commands on
 * the local engine and replicates them to slaves, while slaves and standbys answer commands with a
 * redirect. Three role-servers (native, master, slave) feed their incoming network messages into
 * one dispatcher, which runs handlers, commands, queries and cluster-info updates. Role changes
 * and startup share InitiateServer: the license check runs first, then a thread-pool task opens or
 * reuses the engine, tells every role-server the new role and sets the final state. Command
 * execution and switchover share one lock, so replication ids follow commit order.
 */
using OrigoDB.Enterprise.Configuration;
using OrigoDB.Core;
using OrigoDB.Enterprise.Networking.Messages;
using OrigoDB.Core.Logging;
using OrigoDB.Core.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OrigoDB.Enterprise.Web;
using Newtonsoft.Json;

namespace OrigoDB.Enterprise.Networking.Server
{
    public class ClusterServer : Server, IClusterServer
    {

        /// <summary>
        /// Read on every access, so a license replaced on the admin server takes effect at the next
        /// role change or start.
        /// </summary>
        public License ActiveLicense { get { return AdminServer.Instance.License; } }

        private Engine _engine;
        private Type _modelType;
        /// <summary>
        /// Serializes command execution and switchover; the same object is handed to message
        /// handlers through MessageContext.
        /// </summary>
        private readonly object _executionLock = new object();


        public event RoleChangedDelegate RoleChangedEvent = (sender, args) => { };

        /// <summary>
        /// Filled by the license check and by startup failures, and cleared at the start of each
        /// InitiateServer call.
        /// </summary>
        public List<String> Errors { get; private set; }

        public ClusterServer(DbConfiguration config) : base(config)
        {
            Errors = new List<string>();
            NativeServer = new NativeServer(config);
            MasterServer = new MasterServer(config);
            SlaveServer = new SlaveServer(config);

            // All three role-servers report to the same dispatcher, so a message is handled the
            // same way whichever listener received it.
            NativeServer.NewMessageEvent += OnNewMessageEvent;
            MasterServer.NewMessageEvent += OnNewMessageEvent;
            SlaveServer.NewMessageEvent += OnNewMessageEvent;
        }


        public SlaveServer SlaveServer { get; private set; }
        public MasterServer MasterServer { get; private set; }
        public NativeServer NativeServer { get; private set; }

        public void ChangeRole(ServerRole newRole)
        {
            if (Config.Role == newRole)
            {
                return;
            }
            InitiateServer(newRole);
            // InitiateServer only leaves the state Inactive when the license check failed, because
            // the rest of its work runs later on the thread pool; in that case the configured role
            // and the event are left unchanged.
            if (State == ServerState.Inactive) return;
            ServerRole oldRole = _config.Role;
            _config.Role = newRole;
            FireRoleChangedEvent(oldRole, newRole);
        }


        /// <summary>
        /// Returns the runtime configuration object.
        /// </summary>
        public DbConfiguration Config
        {
            get { return _config; }
        }

        /// <summary>
        /// Starts the server in its configured role.
        /// </summary>
        public override void Start()
        {
            if (State != ServerState.Inactive) return;
            InitiateServer(_config.Role);
        }

        public void SwitchOver(string node = "")
        {
            // Throws NotSupportedException when inactive, which the message dispatcher reports
            // back to the sender without logging.
            ThrowIfInactive();
            lock (_executionLock)
            {
                if (Config.Role == ServerRole.Master)
                {
                    if (String.IsNullOrEmpty(node)) throw new ArgumentException("Node name is required.", "node");
                    _log.Info("{0} switchover with {1}", Config.Name, node);
                    // Single throws when no connected node, or more than one, has this name,
                    // ignoring case.
                    var target = MasterServer.NetworkNodes.Single(n => n.Name.Equals(node,StringComparison.OrdinalIgnoreCase));
                    // Stays Transitioning after this method returns, so Execute(Command) answers
                    // with TransitioningMessage until something else changes the state.
                    State = ServerState.Transitioning;
                    MasterServer.SwitchOver(target);
                }
                else
                {
                    // A non-master cannot pick a partner, so it asks its master for promotion and
                    // the node argument is ignored.
                    SlaveServer.SendMessage(new SwitchoverRequest { RequestingPromotion = true });
                }
            }
        }

        /// <summary>
        /// Stops the ClusterCoordinator server and all Role-servers.
        /// </summary>
        public void Stop(bool force)
        {
            if (State == ServerState.Inactive) return;
            // Base Stop sets the state to Inactive first, so a second call returns at the check
            // above.
            base.Stop();
            NativeServer.Stop();
            MasterServer.Stop();
            SlaveServer.Stop();
            if(_engine != null)
            {
                _engine.Close();
                _engine = null;
            }
        }

        public override void Stop()
        {
            Stop(false);
        }

        public object Execute(Command command)
        {
            
            ThrowIfInactive();
            lock (_executionLock)
            {
                if (State == ServerState.Transitioning)
                {
                    // Commands are refused rather than queued while the role is changing; the
                    // caller gets a TransitioningMessage.
                    return new TransitioningMessage(1000);
                }
                else if (Config.Role == ServerRole.Slave || Config.Role == ServerRole.Standby)
                {
                    // Slaves and standbys never execute commands themselves; the client is pointed
                    // at the endpoint stored in SlaveServer.Info.
                    return new RedirectMessage
                    {
                        Host = SlaveServer.Info.NativeEndpoint.Host,
                        Port = SlaveServer.Info.NativeEndpoint.Port
                    };
                    
                }
                _log.Debug("{0} is executing Command : {1}", Config.Name, command.GetType().Name);
                var result = _engine.Execute(command);

                if (Config.Role == ServerRole.Master)
                {
                    // After Execute the journal's last entry id belongs to this command, because
                    // the lock keeps any other command from committing in between; slaves use it
                    // to confirm they applied the same entry.
                    var lastCommittedIndex = _engine.Kernel.CommandJournal.LastEntryId;
                    // Runs inside the lock, so the next command waits until the nodes replicated
                    // synchronously have confirmed this one.
                    MasterServer.ReplicateToSlaves(new CommandExecutionRequest { Command = command, Id = lastCommittedIndex });
                }
                return result;
            }
        }

        public object Execute(Query query)
        {
            ThrowIfInactive();
            _log.Debug("{0} is executing Query : {1}", Config.Name, query.GetType().Name);
            // Queries take no lock and may arrive while the engine is still being opened by
            // InitiateServer; a null engine yields a TransitioningMessage.
            if (_engine == null) return new TransitioningMessage(1000);
            return _engine.Execute(query);
        }

        public T Execute<M,T>(Func<M,T> query) where M : Model
        {
            ThrowIfInactive();
            _log.Debug("{0} is executing Lambda : ", Config.Name);
            return _engine.Execute(query);
        }

        public R Execute<R>(String query, params object[] args)
        {
            // The result is cast unchecked, so a result of another type throws
            // InvalidCastException.
            return (R) Execute(query, args);
        }

        public object Execute(String query, params object[] args)
        {
            ThrowIfInactive();
            _log.Debug("{0} is executing LINQ", Config.Name);
            return _engine.Execute(_modelType, query, args);
        }

        public void FireRoleChangedEvent(ServerRole oldrole, ServerRole newrole)
        {
            var handler = RoleChangedEvent;
            if (handler != null) handler(oldrole, newrole);
        }
        private void OnNewMessageEvent(NetworkNode node, NetworkMessage message)
        {
            try
            {
                // Set before dispatch so that handlers can reach the node, engine, configuration
                // and execution lock for this message.
                MessageContext.Current = new MessageContext(node, this, _log, _engine, _config, _executionLock);

                // Step 1: check handlers 
                if (MessageHandler.Default.CanHandle(message))
                {
                    MessageHandler.Default.Handle(message);
                }

                // Step 2: check models
                else if (message.Payload is Command)
                {
                    // Answers go back on the node that sent the request.
                    node.Send(new NetworkMessage { Payload = Execute(message.Payload as Command) }, true);
                }
                else if (message.Payload is Query)
                {
                    node.Send(new NetworkMessage { Payload = Execute(message.Payload as Query) }, true);
                }
                else if (message is ClusterInfoResponse)
                {
                    var infoMessage = message as ClusterInfoResponse;
                    MasterServer.ClusterInformation = infoMessage.ClusterInfo;
                }
                else if (message is ClusterInfoRequest)
                {
                    var response = new ClusterInfoResponse
                    {
                        ClusterInfo = MasterServer.ClusterInformation
                    };
                    node.Send(response, true);
                }
                else if (message.Payload is ClusterInfo)
                {
                    var clusterInfo = (ClusterInfo)message.Payload;
                    MasterServer.ClusterInformation = clusterInfo;
                    _log.Info("{0} updated cluster", Config.Name);
                }
                else if (message is NoopMessage)
                {
                    node.Send(new NoopMessage(), true);
                }
            }
            catch (NotSupportedException exception)
            {
                // Ping for example has not specific client message handler
                if (!node.Messages.IsAddingCompleted)
                {
                    node.Messages.TryAdd(new NetworkMessage { Error = exception });
                }
            }
            catch (Exception exception)
            {
                _log.Exception(exception);
                if (!node.Messages.IsAddingCompleted)
                {
                    node.Messages.TryAdd(new NetworkMessage { Error = exception });
                }
            }
        }

        protected override void OnStateChanged()
        {
            _log.Info("{0} new state : {1}", Config.Name, State);

        }



        /// <summary>
        /// Checks both endpoints rather than stopping at the first failure, so Errors lists every
        /// host the license rejects.
        /// </summary>
        private bool ComplyingWithLicense()
        {

            if (ActiveLicense == null)
            {
                Errors.Add("No license found please provide one <a href=\"/license\">here</a> and then try again."); 
                return false;
            }

            var ok = true;

            if (!ActiveLicense.AllowsHost(Config.LocalSyncEndpoint.Host))
            {
                Errors.Add(String.Format("LocalSyncEndpoint {0} is not allowed in current license", Config.LocalSyncEndpoint.Host));
                ok = false;
            }

            if (!ActiveLicense.AllowsHost(Config.NativeEndpoint.Host))
            {
                Errors.Add(String.Format("NativeEndpoint {0} is not allowed in current license", Config.NativeEndpoint.Host));
                ok = false;
            }

            return ok;
            
        }

        internal void InitiateServer(ServerRole role)
        {
            Errors.Clear();
            // Set before the license check so that Stop(true) below does not return early on an
            // inactive state.
            State = ServerState.Transitioning;
            if (!ComplyingWithLicense())
            {
                Stop(true);
                return;
            }
            
            // The engine load and role switch run on the thread pool, so callers return while the
            // state is still Transitioning.
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    // a role change keeps the engine that is open
                    _engine = _engine ?? EngineFactory.CreateOrLoadEngine(_config);
                    var assembly = AssemblyHelper.LoadAssembly(_config.AssemblyPath);
                    _modelType = assembly.GetType(_config.ModelType);
                    NativeServer.RoleChanged(role);
                    MasterServer.RoleChanged(role);
                    SlaveServer.RoleChanged(role);
                    // Slaves and standbys stay Transitioning and ask the master for every journal
                    // entry after their last id; the state change after that update is not made
                    // here.
                    if (role == ServerRole.Slave || role == ServerRole.Standby)
                    {
                        State = ServerState.Transitioning;
                        _log.Info("{0} updating journal from master", Config.Name);
                        var request = new JournalUpdateRequest
                            {
                                CurrentEntryId = _engine.Kernel.CommandJournal.LastEntryId
                            };
                        SlaveServer.SendMessage(request);
                    }
                    else
                    {
                        State = ServerState.Active;
                    }
                }
                catch (Exception exception)
                {
                    _log.Exception(exception);
                    Errors.Add(exception.Message);
                    // Any failure, including engine load or assembly load errors, stops the server
                    // and its role-servers and leaves the message in Errors.
                    Stop(true);
                }
            });
        }

        private void ThrowIfInactive()
        {
            if (State == ServerState.Inactive)
            {
                throw new NotSupportedException("Server is inactive.");
            }
        }

        /// <summary>
        /// Static, so every ClusterServer instance logs through the same logger.
        /// </summary>
        private static readonly ILog _log = LogProvider.Factory.GetLog(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
