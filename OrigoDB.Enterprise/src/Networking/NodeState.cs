/*
 * Connection states of a network node, from disconnected through connecting to connected.
 */
namespace OrigoDB.Enterprise.Networking
{
  public enum NodeState
  {
    Disconnected,
    Connecting,
    Connected
  }
}
