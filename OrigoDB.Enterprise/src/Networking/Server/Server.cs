using System;
using OrigoDB.Enterprise.Configuration;
using OrigoDB.Core.Logging;
using OrigoDB.Core;

namespace OrigoDB.Enterprise.Networking.Server
{
    public delegate void HandleMessage<TSender, TEventArgsMessage>(TSender sender, TEventArgsMessage message);
    public abstract class Server : IDisposable
    {
        protected DbConfiguration _config;
        /// <summary>
        /// This constructor leaves _config null.
        /// </summary>
        protected Server() { }

        protected Server(DbConfiguration config)
            : this()
        {
            _config = config;
        }

        private ServerState _state;

        /// <summary>
        /// Get/set the state of the server. If the value is different from the current value the server will raise OnStateChanged event.
        /// </summary>
        public virtual ServerState State
        {
            get { return _state; }
            set
            {
                // Setting the current value again raises no event, so repeated Stop or Dispose
                // calls fire OnStateChanged at most once.
                if (_state == value) return;
                _state = value;
                OnStateChanged();
            }
        }

        protected virtual void OnStateChanged() { }

        public event HandleMessage<NetworkNode, NetworkMessage> NewMessageEvent;

        public void FireNewMessageEvent(NetworkNode node, NetworkMessage message)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the null check and the call cannot cause a NullReferenceException.
            var handler = NewMessageEvent;
            if (handler != null) handler(node, message);
        }

        public virtual void Start()
        {
            State = ServerState.Active;
        }

        public virtual void Stop()
        {
            State = ServerState.Inactive;
        }

        /// <summary>
        /// Immlpmentations responds to the new role of the server
        /// </summary>
        /// <param name="newRole"></param>
        public virtual void RoleChanged(ServerRole newRole) { }

        public void Dispose()
        {
            // Dispose only routes through Stop, so subclasses release resources by overriding
            // Stop.
            Stop();
        }

        private static readonly ILog Log = LogProvider.Factory.GetLog(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }

}
