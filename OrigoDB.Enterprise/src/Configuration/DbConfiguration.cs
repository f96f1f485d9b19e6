using System;
using System.IO;
using Newtonsoft.Json;
using OrigoDB.Enterprise.Networking;
using OrigoDB.Enterprise.Networking.Server;
using OrigoDB.Enterprise.Tools;
using OrigoDB.Enterprise.Web;

namespace OrigoDB.Enterprise.Configuration
{
    /// <summary>Settings of one db: its model library, folder, endpoints and role.</summary>
    [Serializable]
    public class DbConfiguration
    {
        private const string FileName = "db.config";

        public string Name { get; set; }
        /// <summary>The db's folder: journal, db.config and the bin folder.</summary>
        public string Location { get; set; }
        public string ModelType { get; set; }
        /// <summary>File name of the model library in BinLocation.</summary>
        public string ModelAssembly { get; set; }
        public string ConfigurationType { get; set; }
        public string ConfigurationAssembly { get; set; }
        public Endpoint NativeEndpoint { get; set; }
        public Endpoint LocalSyncEndpoint { get; set; }
        public Endpoint RemoteSyncEndpoint { get; set; }
        public ServerRole Role { get; set; }
        public SlaveSync SlaveSync { get; set; }
        public bool AutoStart { get; set; }

        [JsonIgnore]
        public string BinLocation { get { return Path.Combine(Location, "bin"); } }

        [JsonIgnore]
        public string AssemblyPath { get { return Path.Combine(BinLocation, ModelAssembly); } }

        public IClusterServer CreateServer()
        {
            return new ClusterServer(this);
        }

        public void ToFile()
        {
            File.WriteAllText(Path.Combine(Location, FileName), JsonHelper.ToJson(this));
        }

        /// <summary>Reads the configuration written into folder; a relative folder is under the default data directory.</summary>
        public static DbConfiguration FromFile(string folder)
        {
            var location = Path.Combine(AdminServer.Instance.Configuration.DefaultDataDirectory, folder);
            var config = (DbConfiguration) JsonHelper.FromJson(File.ReadAllText(Path.Combine(location, FileName)), typeof(DbConfiguration));
            config.Location = location;
            return config;
        }
    }
}
