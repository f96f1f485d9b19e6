using System;
using OrigoDB.Core;

namespace OrigoDB.Enterprise.Networking.Messages
{
    /// <summary>A command the master replicates to a slave, with its journal id on the master.</summary>
    [Serializable]
    public class CommandExecutionRequest : NetworkMessage
    {
        public Command Command { get; set; }
        public long Id { get; set; }
    }

    /// <summary>The slave's last journal id after executing a replicated command.</summary>
    [Serializable]
    public class CommandExecutionResponse : NetworkMessage
    {
        public long Id { get; set; }
    }
}
