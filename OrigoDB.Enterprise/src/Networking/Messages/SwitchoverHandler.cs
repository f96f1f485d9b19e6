/*
 * Moves the master role to another node. A SwitchoverRequest with RequestingPromotion calls the
 * server's SwitchOver with the sender's name; otherwise the receiver goes Transitioning, sends a
 * SwitchoverResponse and becomes master. The node handling that response removes the sender from
 * its node list, shuts that link down, adopts the sender's sync endpoint as its remote one, queues
 * a SwitchoverAction carrying it to its remaining nodes and becomes a slave. Each node handling
 * the action stops its slave sync and restarts with that endpoint.
 */
using System;
using OrigoDB.Core;
using OrigoDB.Enterprise.Configuration;

namespace OrigoDB.Enterprise.Networking.Messages
{
    [Serializable]
    public class SwitchoverRequest : NetworkMessage
    {
        public bool RequestingPromotion { get; set; }
    }

    [Serializable]
    public class SwitchoverResponse : NetworkMessage
    {
    }

    [Serializable]
    public class SwitchoverAction : NetworkMessage
    {
        public Endpoint MasterEndpoint { get; set; }
    }

    public class SwitchoverHandler : MessageHandler<SwitchoverRequest, SwitchoverResponse, SwitchoverAction>
    {
        public override void HandleImpl(SwitchoverRequest message)
        {
            var context = MessageContext.Current;
            if(message.RequestingPromotion)
            {
                context.Server.SwitchOver(MessageContext.Current.Sender.Info.Name);
            }
            else
            {
                context.Server.State = Server.ServerState.Transitioning;

                context.Sender.SendAndReceive(new SwitchoverResponse());
                context.Server.ChangeRole(ServerRole.Master);
            }

        }

        public override void HandleImpl(SwitchoverResponse message)
        {
            var context = MessageContext.Current;
            // Removed first so the action queued below does not go to the new master.
            context.Server.MasterServer.NetworkNodes.Remove(context.Sender);
            context.Sender.Send(new NoopMessage(), true);
            context.Sender.Shutdown();
			context.Configuration.RemoteSyncEndpoint = context.Sender.Info.LocalSyncEndpoint;
            var switchMessage = new SwitchoverAction {MasterEndpoint = context.Configuration.RemoteSyncEndpoint};
            context.Server.MasterServer.NetworkNodes.ForEach(n => n.Messages.Add(switchMessage));
            context.Server.ChangeRole(ServerRole.Slave);
        }

        public override void HandleImpl(SwitchoverAction message)
        {
            var context = MessageContext.Current;
            context.Server.SlaveServer.Stop();
			context.Configuration.RemoteSyncEndpoint = message.MasterEndpoint;
            //Restart the slave sync process
            context.Server.InitiateServer(context.Configuration.Role);
        }
    }
}
