/*
 * Wraps an already connected TcpClient as a NetworkNode; disposing it closes the socket at once
 * instead of only completing the outgoing queue.
 */
using System;
using System.Net.Sockets;

namespace OrigoDB.Enterprise.Networking
{
    internal class NetworkClient : NetworkNode, IDisposable
    {
        public NetworkClient(TcpClient client)
        {
            if (!client.Connected) throw new ArgumentException("Client has to be connected" , "client");
            Connection = client;
        }


        public override void Dispose()
        {
            Disconnect(true);
            GC.SuppressFinalize(this);
        }
    }
}
