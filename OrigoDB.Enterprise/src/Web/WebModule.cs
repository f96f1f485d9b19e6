/*
 * Base class for the admin web's Nancy modules: it adds request hooks and gives modules the shared
 * state kept on the AdminServer singleton. Before each route, CheckConfiguration sends every path
 * except "/" and "/configuration" to "/" while no service store exists. Then, unless requireAuth
 * is false, CheckAuth requires the session logon flag. After each route a CORS header is added.
 * The database helpers read and write AdminServer's Dbs table, and SetDb also saves the
 * configuration in the service store.
 */
using System;
using System.IO;
using Nancy;
using Newtonsoft.Json;
using Nancy.Responses.Negotiation;
using OrigoDB.Enterprise.Configuration;
using OrigoDB.Enterprise.Networking.Server;
using System.Linq;
using System.Collections.Generic;

namespace OrigoDB.Enterprise.Web
{
    public abstract class WebModule : NancyModule
    {
        protected WebModule(string s, bool requireAuth = true)
            : base(s)
        {
            // Before hooks run in the order they are added, so the configuration check comes
            // first; in Nancy, a hook that returns a non-null Response ends the request before the
            // route runs.
            Before += CheckConfiguration;
            if (requireAuth)
            {
                Before += CheckAuth;
            }
            After += AddHeaders;
        }

        private void AddHeaders(NancyContext ctx)
        {
            // Each response that passes through the After hook gets Access-Control-Allow-Origin
            // set to "*".
            ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
        }

        public bool Authed
        {
            // A missing session key counts as not logged on.
            get { return Session["authed"] != null && (bool)Session["authed"]; }
            set { Session["authed"] = value; }
        }

        Response CheckConfiguration(NancyContext ctx)
        {
            // Before setup, only "/" and "/configuration" are let through, ignoring case; for
            // example "/dashboard" is sent to "/".
            if (ServiceStore == null && !Request.Path.Equals("/configuration", StringComparison.OrdinalIgnoreCase)
                && !Request.Path.Equals("/", StringComparison.OrdinalIgnoreCase)
                )
            {
                return Response.AsRedirect("/");
            }
            return null;

        }

        Response CheckAuth(NancyContext ctx)
        {

            if (!string.IsNullOrEmpty(DefaultDataDirectory) && !Authed)
            {
                string resetFile = Path.Combine(DefaultDataDirectory, "resetrootpassword");
                if (File.Exists(resetFile) && Request.UserHostAddress == "127.0.0.1")
                {
                    File.Delete(resetFile);
                    Authed = true;
                    return Response.AsRedirect("/password");
                }

            }



            // The logon and setup paths stay open so a user who is not logged on can reach them.
            if (Authed
                || Request.Path.Equals("/logon", StringComparison.OrdinalIgnoreCase)
                || Request.Path.Equals("/configuration", StringComparison.OrdinalIgnoreCase)
                || Request.Path.Equals("/", StringComparison.OrdinalIgnoreCase)
                )
            {
                return null;
            }

            // The path is saved so LogOnPost can return there after logon.
            Session["redirect"] = Request.Path;

            return Response.AsRedirect("/logon");

        }

        public IClusterServer Server
        {
            // The getter returns the first database that is not Inactive, in the dictionary's
            // order, or null when none is. The setter stores a server by its config name and
            // replaces any entry already there.
            get { return Dbs.Values.FirstOrDefault(db => { return db.State != ServerState.Inactive; }); }
            set { Dbs[value.Config.Name] = value; }
        }

        /// <summary>
        /// An unknown name gives null instead of throwing; names match ignoring case because of the
        /// Dbs comparer.
        /// </summary>
        protected IClusterServer GetDb(string name)
        {
            if (!Dbs.ContainsKey(name))
            {
                return null;
            }

            return Dbs[name];
        }

        protected List<IClusterServer> GetActiveDbs()
        {
            return Dbs.Values.Where(db => { return db.State != ServerState.Inactive; }).ToList();
        }

        /// <summary>
        /// Replacing an active database throws NotSupportedException. The configuration is saved to
        /// the service store before the table entry changes, so if PutConfiguration throws, Dbs is
        /// left unchanged.
        /// </summary>
        protected void SetDb(string name, IClusterServer instance)
        {
            var existing = Dbs.ContainsKey(name) ? Dbs[name] : null;
            if (existing != null && existing.State != ServerState.Inactive)
            {
                throw new NotSupportedException("Db is active");
            }

            ServiceStore.PutConfiguration(instance.Config);

            Dbs[name] = instance;
        }

        /// <summary>
        /// This is the same dictionary instance that AdminServer holds, so every module sees
        /// changes made here.
        /// </summary>
        public Dictionary<string, IClusterServer> Dbs
        {
            get { return AdminServer.Instance.Dbs; }
        }

        public OrigoDBServiceModel ServiceStore
        {
            get { return AdminServer.Instance.ServiceStore; }
        }

        public ServerConfiguration ServerConfiguration
        {
            get { return AdminServer.Instance.Configuration; }
        }

        public string DefaultDataDirectory
        {
            get { return ServerConfiguration.DefaultDataDirectory; }
            set { ServerConfiguration.DefaultDataDirectory = value; }
        }

        /// <summary>
        /// Each uploaded file is written into location under its bare file name, and any existing
        /// file there is replaced. Files named OrigoDB.core.dll, ignoring case, are skipped;
        /// location is created if it does not exist.
        /// </summary>
        protected void SaveFiles(string location, IEnumerable<HttpFile> files)
        {
            if (!Directory.Exists(location))
            {
                Directory.CreateDirectory(location);
            }

            foreach (var file in files)
            {
                // Path.GetFileName drops any directory part of the name sent by the client.
                var filename = Path.GetFileName(file.Name);
                if (string.Compare(filename, "OrigoDB.core.dll", StringComparison.OrdinalIgnoreCase) == 0)
                    continue;
                var outputfilePath = Path.Combine(location, filename);
                if (File.Exists(outputfilePath))
                {
                    File.Delete(outputfilePath);
                }

                using (var outputFile = File.Open(outputfilePath, FileMode.Create))
                {
                    file.Value.CopyTo(outputFile);
                    outputFile.Flush();
                    outputFile.Close();
                }
            }
        }
    }
}
