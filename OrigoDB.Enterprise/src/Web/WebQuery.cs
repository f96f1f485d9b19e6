/*
 * Serializable saved query: a name, the query text and an Edited timestamp.
 */
using System;
using Newtonsoft.Json;

namespace OrigoDB.Enterprise.Web
{
    [Serializable]
    public class WebQuery
    {
        public string Name { get; set; }
        public string Query { get; set; }
        public DateTime Edited { get; set; }
    }
}
