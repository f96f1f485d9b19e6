/*
 * Model for running a query against a server, starting from a default Razor query.
 */
using OrigoDB.Enterprise.Networking.Server;

namespace OrigoDB.Enterprise.Web.Models
{
    public class QueryModel : IndexModel
    {
        public WebQuery Query { get; set; }
        
        public string Result { get; set; }

        public bool Confirm { get; set; }

        public QueryModel(IClusterServer server) : base(server)
        {
            Query = new WebQuery();
            // The namespace is ModelType up to its last dot, so "Shop.Model.Store" gives "@using
            // Shop.Model"; a ModelType without a dot makes Substring throw.
            Query.Query = string.Format("@using {0}\r\n@{{\r\nvar modelName = Query(m => m.GetType().Name);\r\n}}\r\n@modelName", Server.Config.ModelType.Substring(0, Server.Config.ModelType.LastIndexOf(".")));
        }
    }
}
