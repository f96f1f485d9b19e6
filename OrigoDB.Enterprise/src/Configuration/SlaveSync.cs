/*
 * Serializable enum naming the slave synchronization choices a configuration can select.
 */
namespace OrigoDB.Enterprise.Configuration
{
  [System.Serializable]
  public enum SlaveSync
  {
    None,
    All,
    First,
    Custom
  }
}
