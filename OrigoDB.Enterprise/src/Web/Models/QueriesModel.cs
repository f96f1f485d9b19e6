/*
 * Server page model that also carries saved web queries, set after construction.
 */
using System.Collections.Generic;
using OrigoDB.Enterprise.Networking.Server;

namespace OrigoDB.Enterprise.Web.Models
{
    public class QueriesModel : IndexModel
    {
        public QueriesModel(IClusterServer server) : base(server)
        {
            
        }


        public List<WebQuery> Queries { get; set; }
    }
}
