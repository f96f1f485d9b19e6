/*
 * Dispatches incoming cluster messages to handlers by their runtime type. The generic bases
 * MessageHandler<T>, <T, T1> and <T, T1, T2> each test their newest type parameter first and fall
 * back to their base, so one handler class can serve up to three message types. The private
 * HandlerSet forwards a message to the first of its handlers that accepts it. Handlers read their
 * sender, server, engine, configuration, lock and log from MessageContext.Current, which must be
 * set on the handling thread before Handle is called.
 */
using System;
using System.Linq;
using OrigoDB.Core;
using OrigoDB.Core.Logging;
using OrigoDB.Enterprise.Configuration;
using OrigoDB.Enterprise.Networking.Server;

namespace OrigoDB.Enterprise.Networking.Messages
{
    /// <summary>
    /// Per-call surroundings for a handler. Being a struct, a local copy of Current is a snapshot:
    /// assigning one of its properties leaves Current unchanged.
    /// </summary>
    internal struct MessageContext
    {
        /// <summary>
        /// ThreadStatic gives each thread its own value; a thread that never assigned it reads the
        /// default, with every property null.
        /// </summary>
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

    /// <summary>Handles the cluster messages of one or more types.</summary>
    public abstract class MessageHandler
    {
        /// <summary>Every handler of the cluster; throws NotSupportedException for a message none handles.</summary>
        public static readonly MessageHandler Default = new HandlerSet(
            new CommandExecutionHandler(), new JournalUpdateHandler(), new SwitchoverHandler());

        public abstract bool CanHandle(NetworkMessage message);
        public abstract void Handle(NetworkMessage message);

        private class HandlerSet : MessageHandler
        {
            private readonly MessageHandler[] _handlers;

            public HandlerSet(params MessageHandler[] handlers)
            {
                _handlers = handlers;
            }

            public override bool CanHandle(NetworkMessage message)
            {
                return _handlers.Any(h => h.CanHandle(message));
            }

            public override void Handle(NetworkMessage message)
            {
                // When several handlers accept a type, the first in array order handles it.
                var handler = _handlers.FirstOrDefault(h => h.CanHandle(message));
                if (handler == null) throw new NotSupportedException("No handler for " + message.GetType().Name);
                handler.Handle(message);
            }
        }
    }

    public abstract class MessageHandler<T> : MessageHandler where T : NetworkMessage
    {
        public override void Handle(NetworkMessage message)
        {
            if (!(message is T)) throw new NotSupportedException("No handler for " + message.GetType().Name);
            HandleImpl((T) message);
        }

        public override bool CanHandle(NetworkMessage message)
        {
            return message is T;
        }

        public abstract void HandleImpl(T message);
    }

    public abstract class MessageHandler<T, T1> : MessageHandler<T> where T : NetworkMessage where T1 : NetworkMessage
    {
        /// <summary>
        /// Each level checks its own type before delegating down, so a three-type handler tests T2,
        /// then T1, then T.
        /// </summary>
        public override void Handle(NetworkMessage message)
        {
            if (message is T1)
            {
                HandleImpl((T1) message);
                return;
            }

            base.Handle(message);
        }

        public override bool CanHandle(NetworkMessage message)
        {
            return (message is T1) || base.CanHandle(message);
        }

        public abstract void HandleImpl(T1 message);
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
