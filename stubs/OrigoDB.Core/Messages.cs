// Stand-in for the OrigoDB.Core engine library (no registry serves it): the messages that the
// server and its clients exchange over TCP (namespace OrigoDB, which the networking files see
// without an import).
using System;
using System.Collections.Generic;

namespace OrigoDB
{
    [Serializable]
    public class NetworkMessage
    {
        public object Payload { get; set; }
        public bool RequiresAcknowledgement { get; set; }
        public Exception Error { get; set; }
        public bool Succeeded { get { return Error == null; } }
    }

    [Serializable]
    public class Heartbeat : NetworkMessage { }

    [Serializable]
    public class NoopMessage : NetworkMessage { }

    /// <summary>Payload is the client's name.</summary>
    [Serializable]
    public class ClientInfo : NetworkMessage { }

    [Serializable]
    public class RedirectMessage : NetworkMessage
    {
        public string Host { get; set; }
        public int Port { get; set; }
    }

    /// <summary>The server is changing role; retry after the given milliseconds.</summary>
    [Serializable]
    public class TransitioningMessage : NetworkMessage
    {
        public TransitioningMessage(int retryAfter)
        {
            Payload = retryAfter;
        }
    }

    [Serializable]
    public class ClusterInfo
    {
        public ClusterInfo()
        {
            Slaves = new SlaveList();
        }

        public Guid Id { get; set; }
        public string MasterHost { get; set; }
        public int MasterPort { get; set; }
        public SlaveList Slaves { get; set; }
    }

    /// <summary>One entry per slave: its native endpoint's host and port (several slaves may share a host).</summary>
    [Serializable]
    public class SlaveList : List<KeyValuePair<string, int>>
    {
        public void Add(string host, int port)
        {
            Add(new KeyValuePair<string, int>(host, port));
        }
    }

    [Serializable]
    public class ClusterInfoRequest : NetworkMessage { }

    [Serializable]
    public class ClusterInfoResponse : NetworkMessage
    {
        public ClusterInfo ClusterInfo { get; set; }
    }
}
