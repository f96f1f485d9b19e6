using System;
using OrigoDB.Core;
using OrigoDB.Core.Logging;
using OrigoDB.Enterprise.Configuration;
using OrigoDB.Enterprise.Networking.Server;

namespace OrigoDB.Enterprise.Networking.Messages
{
    internal struct MessageContext
    {
        [ThreadStatic] public static MessageContext Current;

        public MessageContext(NetworkNode sender, ClusterServer server, ILog log, Engine engine,
                              DbConfiguration configuration, object lockObject)
            : this()
        {
            Configuration = configuration;
            LockObject = lockObject;
            Sender = sender;
            Server = server;
            Engine = engine;
            Log = log;
        }

        public NetworkNode Sender { get; set; }
        public ClusterServer Server { get; set; }
        public Engine Engine { get; set; }
        public DbConfiguration Configuration { get; set; }
        public object LockObject { get; set; }
        public ILog Log { get; set; }
    }

    public abstract class MessageHandler<T, T1, T2> : MessageHandler<T, T1> where T : NetworkMessage where T1 : NetworkMessage where T2 : NetworkMessage
    {
        public override void Handle(NetworkMessage message)
        {
            if (message is T2)
            {
                HandleImpl((T2) message);
                return;
            }

            base.Handle(message);
        }

        public override bool CanHandle(NetworkMessage message)
        {
            return (message is T2) || base.CanHandle(message);
        }

        public abstract void HandleImpl(T2 message);
    }
}
