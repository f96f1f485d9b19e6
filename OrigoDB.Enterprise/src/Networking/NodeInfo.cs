/*
 * Serializable snapshot of a node's identity, role and endpoints, sent to peers during journal
 * updates; web and API endpoints come from the AdminServer singleton, the rest from the given
 * configuration.
 */
using OrigoDB.Enterprise.Configuration;
using OrigoDB.Enterprise.Web;

namespace OrigoDB.Enterprise.Networking
{
	[System.Serializable]
	public class NodeInfo
	{
		public NodeInfo(DbConfiguration config)
		{
			WebEndpoint = AdminServer.Instance.WebEndpoint;
			ApiEndpoint = AdminServer.Instance.ApiEndpoint;
			NativeEndpoint = config.NativeEndpoint;
		    LocalSyncEndpoint = config.LocalSyncEndpoint;
            Role = config.Role;
		    Name = config.Name;
		}
		
		public ServerRole Role { get; set; }
		public string Name { get; set; }

		public Endpoint NativeEndpoint { get; set; }
        public Endpoint LocalSyncEndpoint { get; set; }
		public Endpoint WebEndpoint { get; set; }
		public Endpoint ApiEndpoint { get; set; }

		
	}
}
