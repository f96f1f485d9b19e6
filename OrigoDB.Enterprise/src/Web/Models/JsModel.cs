/*
 * View model holding a list of database names plus origin and database name strings.
 */
using System.Collections.Generic;

namespace OrigoDB.Enterprise.Web.Models
{
    public class JsModel : NancyModel
    {
        public List<string> Dbs { get; set; }

        public JsModel(List<string> dbs)
        {
            Dbs = dbs;
        }

        public string Origin { get; set; }
        public  string DbName { get; set; }
    }
}
