/*
 * Callbacks for client connect, disconnect and info changes, plus a generic node-and-message
 * handler.
 */
namespace OrigoDB.Enterprise.Networking
{
  public delegate void ClientConnected(NetworkNode client);

  public delegate void ClientDisconnected(NetworkNode client);

  public delegate void ClientInfoUpdated(NetworkNode client);

  public delegate void HandleMessage<in N, in M>(N node, M message);
}
