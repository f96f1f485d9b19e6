/*
 * Runs the admin web UI and an optional API on two self-hosted Nancy listeners, and owns the state
 * the web modules read: the server configuration, the service store and the table of cluster
 * servers by name. The static Start(args) creates the single Instance from args[0]. It then starts
 * the admin host, then the API host, and opens the embedded service store if
 * "<DefaultDataDirectory>/.origo" exists, starting the databases marked AutoStart. Modules reach
 * all this through Instance, so Start(args) must run before any request is served. Stop shuts down
 * both listeners and then each database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Nancy;
using Nancy.Hosting.Self;
using OrigoDB.Enterprise.Administration;
using OrigoDB.Enterprise.Configuration;
using OrigoDB.Enterprise.Networking;
using OrigoDB.Enterprise.Networking.Server;
using OrigoDB.Core;
using OrigoDB.Core.Logging;

namespace OrigoDB.Enterprise.Web
{

    /// <summary>
    /// Singleton.
    /// </summary>
    public class AdminServer : IDisposable
    {
        /// <summary>
        /// This is null until the static Start(string[]) runs, and each call to Start replaces it.
        /// </summary>
        public static AdminServer Instance { get; private set; }
        public License License
        {
            // The getter reads from the service store, so the store must already be loaded.
            get { return ServiceStore.GetLicense(); }
        }

        /// <summary>
        /// This is null while not running; Start and Stop use it as the running flag.
        /// </summary>
        NancyHost _adminHost;
        /// <summary>
        /// This is null when no API host is configured or when binding failed; UpdateApiSettings
        /// checks it to tell whether the API was running.
        /// </summary>
        NancyHost _apiHost;

        public Endpoint WebEndpoint { get; set; }
        public Endpoint ApiEndpoint { get; set; }

        private AdminServer(string[] args)
        {
            // Names are compared ignoring case, so "Sales" and "sales" are the same database.
            Dbs = new Dictionary<string, IClusterServer>(StringComparer.OrdinalIgnoreCase);
            // The first argument is passed to ServerConfiguration; an empty array throws
            // IndexOutOfRangeException here.
            Configuration = new ServerConfiguration(args[0]);
            _log = LogProvider.Factory.GetLogForCallingType();
        }

        public ServerConfiguration Configuration { get; set; }

        public Dictionary<string, IClusterServer> Dbs { get; private set; }
        public OrigoDBServiceModel ServiceStore { get; set; }


        public void Dispose()
        {
            Stop();
        }

        public static void Start(string[] args)
        {
            Instance = new AdminServer(args);
            Instance.Start();
        }

        public Endpoint Start()
        {
            // A second Start while the admin host runs returns the current endpoint and restarts
            // nothing.
            if (_adminHost != null)
            {
                return WebEndpoint;
            }
            StartAdminHost();
            StartApiHost();

            // Without an existing ".origo" folder ServiceStore stays null, and the web modules
            // send requests to the setup wizard.
            if (!string.IsNullOrEmpty(Configuration.DefaultDataDirectory))
            {
                var storePath = Path.Combine(Configuration.DefaultDataDirectory, ".origo");
                if (Directory.Exists(storePath))
                {
                    LoadOrCreateServiceStore();
                }
            }
            return WebEndpoint;
        }

        private void StartAdminHost()
        {
            WebEndpoint = new Endpoint(Configuration.AdminHost ?? "127.0.0.1", Convert.ToInt32(Configuration.AdminPort ?? "8080"));
            _adminHost = new NancyHost(new CustomBootstrapper(), new Uri(string.Format("http://{0}:{1}/", WebEndpoint.Host, WebEndpoint.Port)));

            try
            {
                _adminHost.Start();
            }
            catch (System.Net.HttpListenerException e)
            {
                _log.Error(e.Message);
                // If the admin listener cannot bind, the process ends with exit code -1.
                System.Environment.Exit(-1);
            }

        }

        internal void UpdateApiSettings(Endpoint apiEndpoint, bool startAfterUpdate = true)
        {
            if(apiEndpoint.Host == WebEndpoint.Host && apiEndpoint.Port == WebEndpoint.Port) return;
            var start = _apiHost != null;
            // These values are kept so a failed bind can be undone.
            string oldHost = Configuration.ApiHost, oldPort = Configuration.ApiPort;
            StopApiHost();


            Configuration.ApiHost = apiEndpoint.Host;
            Configuration.ApiPort = apiEndpoint.Port.ToString();

            if (start || startAfterUpdate)
            {
                StartApiHost();
                if (_apiHost == null)
                {
                    // the endpoint could not be bound: the API goes on where it was
                    Configuration.ApiHost = oldHost;
                    Configuration.ApiPort = oldPort;
                    StartApiHost();
                    throw new InvalidOperationException("The API endpoint " + apiEndpoint + " could not be started.");
                }
            }

        }

        /// <summary>
        /// With no ApiHost set, no separate listener starts and ApiEndpoint reports the admin
        /// endpoint; the port defaults to 19696. If binding fails, _apiHost is reset to null and
        /// ApiEndpoint keeps its old value, and callers check _apiHost to detect the failure.
        /// </summary>
        private void StartApiHost()
        {
            string apihost = Configuration.ApiHost;
            if (!string.IsNullOrEmpty(apihost))
            {
                var port = Convert.ToInt32(Configuration.ApiPort ?? "19696");
                var uri = string.Format("http://{0}:{1}/", apihost, port);
                _log.Info("Api endpoint active {0}", uri);
                _apiHost = new NancyHost(new ApiBootstrapper(), new Uri(uri));
                try
                {
                    _apiHost.Start();
                }
                catch (System.Net.HttpListenerException e)
                {
                    _log.Error(e.Message);
                    _apiHost = null;
                    return;
                }
                ApiEndpoint = new Endpoint(apihost, port);
            }
            else
            {
                ApiEndpoint = WebEndpoint;
            }
        }

        private ILog _log;

        private void LoadOrCreateServiceStore()
        {
            // Returning early keeps the store from being opened again and the databases from being
            // loaded twice, since Dbs.Add would throw on names it already holds.
            if (ServiceStore != null)
            {
                return;
            }

            // The connection string selects embedded mode at "<DefaultDataDirectory>/.origo".
            ServiceStore = OrigoDB.Core.Db.For<OrigoDBServiceModel>("mode=embedded;location=" + Path.Combine(Configuration.DefaultDataDirectory, ".origo"));
            LoadExistingDbs();
        }

        private void LoadExistingDbs()
        {
            var databases = ServiceStore.AllConfigurations().Values;
            foreach (DbConfiguration configuration in databases)
            {
                // Every configured database gets a server in Dbs, but only those marked AutoStart
                // are started here.
                IClusterServer server = configuration.CreateServer();
                if (configuration.AutoStart)
                {
                    _log.Info("Loading db {0}", server.Config.Name);
                    server.Start();
                }
                // A duplicate name, compared ignoring case, makes Add throw ArgumentException.
                Dbs.Add(configuration.Name, server);
            }
        }

        internal void SetServiceStore(string dataDirectory)
        {
            // The directory must be set before loading, because the store path is built from it.
            Configuration.DefaultDataDirectory = dataDirectory;
            LoadOrCreateServiceStore();
        }

        public void Stop()
        {
            // Nothing happens if the server was never started or is already stopped. Both
            // listeners are stopped before the databases.
            if (_adminHost == null) return;
            StopApiHost();
            StopAdminHost();
            
            foreach (var db in this.Dbs.Values)
            {
                try
                {
                    // An error while stopping one database is ignored, so the rest are still
                    // stopped.
                    db.Stop(true);
                }
                catch (Exception)
                {
                }
            }
        }

        private void StopAdminHost()
        {
            if (_adminHost != null)
            {
                _adminHost.Stop();
                _adminHost = null;
            }
        }

        private void StopApiHost()
        {
            if (_apiHost != null)
            {
                _apiHost.Stop();
                _apiHost = null;
            }
        }
    }
}
