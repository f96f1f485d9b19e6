/*
 * Server roles; ApiModule rejects calls to Standby servers and redirects Slave commands.
 */
namespace OrigoDB.Enterprise.Configuration
{
  [System.Serializable]
  public enum ServerRole
  {
    Standalone,
    Master,
    Slave,
    Standby
  }
}
