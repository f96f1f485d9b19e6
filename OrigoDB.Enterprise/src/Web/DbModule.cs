/*
 * Serves the web pages under /db that manage hosted databases: creating, attaching, editing and
 * detaching them, changing their run state, role and slave sync mode, and storing and running
 * named Razor queries. Each route handler looks up the target server with GetDb by the name in the
 * URL, then acts on it, on the shared Dbs registry or on ServiceStore. Creating a database can
 * take two posts: uploaded assemblies are first kept in a per-request folder under the system temp
 * path, and the form is shown again until one model type and one configuration type are chosen.
 * Only then are the files copied into the bin folder and the server built and registered.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Nancy;
using Nancy.Extensions;
using Nancy.Helpers;
using Nancy.ModelBinding;
using Nancy.Responses;
using OrigoDB.Core;
using OrigoDB.Enterprise.Configuration;
using OrigoDB.Enterprise.Networking.Server;
using OrigoDB.Enterprise.Web.Models;
using OrigoDB.Enterprise.Networking;
using OrigoDB.Enterprise.Tools;

namespace OrigoDB.Enterprise.Web
{
    public class DbModule : WebModule
    {
        /// <summary>
        /// Wires every route to its handler; the route parameters arrive as dynamic values and are
        /// passed on as they are, or cast where a handler needs typed arguments.
        /// </summary>
        public DbModule()
            : base("/db", true)
        {
            Get["/jsquery/{db}"] = a => ShowJsQuery(a.db);
            Get["/jsquery"] = _ => ShowJsQuery();
            Get["/query/{db}/{queryname}"] = a => EditQuery(a.db, a.queryname);
            Post["/query/{db}/{queryname}"] = a => PostEditQuery(a.db);
            // The casts to string bind RunQuery statically, so the result of IsAjaxRequest is
            // passed as a plain bool.
            Get["/runquery/{db}/{queryname}"] = a => RunQuery((string)a.db, (string)a.queryname, Request.IsAjaxRequest());
            Get["/testquery/{db}"] = a => TestQuery(a.db);
            Post["/testquery/{db}"] = a => TestQuery(a.db);
            Get["/queries/{db}"] = a => ViewQueries(a.db);
            Get["/query/{db}"] = a => View["db/editquery", new QueryModel(GetDb(a.db))];
            Post["/query/{db}"] = a => PostEditQuery(a.db);
            Get["/status/{name}"] = a => Status(a.name);
            Get["/create"] = CreateDbView;
            Post["/create"] = CreateDb;
            Get["/edit/{name}"] = a => EditDbView(a.name);
            Post["/edit/{name}"] = a => EditDb(a.name);

            Get["/state/{Name}/{State}"] = request => HandleState(request.Name, request.State);
            // The role is parsed case-insensitively, so "master" and "Master" both match; a name
            // that is not a ServerRole throws before HandleRole runs.
            Get["/role/{name}/{role}"] = a => HandleRole(a.name, Enum.Parse(typeof(ServerRole), a.role, true));
            Get["/detach/{name}"] = a => DetachDatabase(a.name);

            Get["/attach/"] = _ => View["pathselector", new PathSelectorModel("Location of db folder")];
            Post["/attach/"] = AttachDatabase;
            Get["/switchover/{name}"] = a => Switchover(a.name);
            Get["/switchover/{name}/{target}"] = a => Switchover(a.name, a.target);
            Get["/syncmode/{name}/{mode}"] = a => SyncMode(a.name, a.mode);
            Get["/changeslavesync/{name}/{node}"] = a => NodeSyncMode(a.name, a.node);
        }


        /// <summary>
        /// Registers an existing database from a configuration file whose path comes from the form.
        /// On success it redirects to that database's status page; otherwise the path selector is
        /// shown again with any exception message added to the model's errors.
        /// </summary>
        private object AttachDatabase(dynamic arg)
        {
            var model = this.Bind<PathSelectorModel>();

            try
            {
                // An invalid model skips the attach and falls through to re-render the selector
                // with no extra error.
                if (model.IsModelValid())
                {
                    var config = DbConfiguration.FromFile(model.Path);
                    SetDb(config.Name, config.CreateServer());
                    return Response.AsRedirect("/db/status/" + config.Name);
                }
            }
            catch (Exception ex)
            {
                model.Errors.Add(ex.Message);
            }

            return View["pathselector", model];
        }

        /// <summary>
        /// Removes an inactive database from the registry and deletes its stored configuration; an
        /// active one throws instead. Passing writeconfig=true in the query string first writes the
        /// configuration back to its file, so it can be attached again later.
        /// </summary>
        private Response DetachDatabase(string name)
        {
            var db = GetDb(name);

            if (db.State != ServerState.Inactive)
            {
                throw new NotSupportedException("Can't detach active Db");
            }
            if (Request.Query.writeconfig ?? false)
            {
                db.Config.ToFile();
            }
            Dbs.Remove(name);
            ServiceStore.DeleteConfiguration(name);
            return Response.AsRedirect("/");
        }

        private object ShowJsQuery(string db = null)
        {
            var model = new JsModel(Dbs.Keys.ToList());
            if (string.IsNullOrEmpty(db))
            {
                var server = GetActiveDbs().FirstOrDefault();
                if (server != null)
                {
                    db = server.Config.Name;
                }
            }
            model.DbName = db;
            var ep = AdminServer.Instance.ApiEndpoint;
            model.Origin = string.Format("http://{0}:{1}/api/1", ep.Host, ep.Port);
            return View["db/jsquery", model];
        }

        /// <summary>
        /// Runs the Razor text posted in the query field against the named database and always
        /// answers with JSON holding result and error, exactly one of which is filled.
        /// </summary>
        private object TestQuery(string dbName)
        {
            var db = GetDb(dbName);

            var query = (string) Request.Form.query;

            var result = "";
            var error = "";
            try
            {
                result = GetQueryResult(db, query);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return Response.AsJson(new {result, error});
        }

        /// <summary>
        /// Lists the stored queries for the database's model type, newest edit first: the
        /// comparison is reversed (q2 against q1), so the sort is descending by Edited.
        /// </summary>
        private object ViewQueries(string dbName)
        {
            var db = GetDb(dbName);
            var queries = ServiceStore.QueriesForType(db.Config.ModelType);
            queries.Sort((q1, q2) => q2.Edited.CompareTo(q1.Edited));
            var model = new QueriesModel(db) {Queries = queries, Server = db};
            return View["db/queries", model];
        }

        /// <summary>
        /// Runs a stored query by name. Ajax callers get the same result and error JSON as
        /// TestQuery; other callers get the rendered query page. Exceptions from executing the
        /// query are caught, but the lookup of the stored query happens before the try block.
        /// </summary>
        private object RunQuery(string dbName, string queryName, bool ajax)
        {
            var db = GetDb(dbName);

            var query = ServiceStore.GetQuery(db.Config.ModelType, queryName);

            var result = "";
            var error = "";
            try
            {
                result = GetQueryResult(db, query.Query);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            if (ajax)
            {
                return Response.AsJson(new {result, error});
            }

            return View["db/query", new {Result = result, QueryName = queryName, Error = error, AjaxRequest = ajax, DBName = dbName}];
        }

        private string GetQueryResult(IClusterServer db, string query)
        {
            if (query.IndexOf("@{") < 0) query = "@{}" + query;
            query = query.Insert(query.IndexOf("@{") + 2, string.Format("\r\nvar Query = new Func<Func<{0},dynamic>,dynamic>(m => Model.Execute(m));\r\nFunc<object,string> Json = OrigoDB.Enterprise.Tools.JsonHelper.ToJson;", db.Config.ModelType));
            return RazorEngine.Razor.Parse(query, db);
        }

        /// <summary>
        /// Saves a query from the edit form and redirects to its edit page with saved=true.
        /// </summary>
        private object PostEditQuery(string dbName)
        {
            var db = GetDb(dbName);
            var model = new QueryModel(db);
            var oldName = (string)Request.Form.oldname;

            var query = this.Bind<WebQuery>();
            // The edit time is stamped on the server, which is what ViewQueries sorts by.
            query.Edited = DateTime.Now;
            model.Query = query;

            // The name clash check only runs when the name differs from oldname, ignoring case;
            // re-saving under the same name overwrites without asking. Confirm is set on the model
            // so the view can offer to save again.
            if (string.Compare(oldName,query.Name,StringComparison.OrdinalIgnoreCase)!=0 && ServiceStore.GetQuery(db.Config.ModelType, query.Name) != null)
            {
                model.Errors.Add(string.Format("Query with name {0} already exist. If you want to overwrite click save again or change to another name.", query.Name));
                model.Confirm = true;
                return View["db/editquery", model];
            }
            ServiceStore.SetQuery(db.Config.ModelType, query);

            return Response.AsRedirect("/db/query/" + db.Config.Name + "/" + model.Query.Name + "?saved=true");
        }

        /// <summary>
        /// Shows one stored query for editing. A delete parameter in the query string removes it
        /// instead and returns to the list, and a saved parameter adds a confirmation message.
        /// </summary>
        private object EditQuery(string dbName, string queryName)
        {
            var db = GetDb(dbName);

            if (Request.Query.delete != null)
            {
                ServiceStore.RemoveQuery(db.Config.ModelType, queryName);
                return Response.AsRedirect("/db/queries/" + dbName);
            }
            var model = new QueryModel(db);

            if (Request.Query.saved != null)
            {
                model.Messages.Add("Query saved!");
            }


            model.Query = ServiceStore.GetQuery(db.Config.ModelType,queryName);
            return View["db/editquery", model];
        }


        /// <summary>
        /// Flips the Sync flag on every master network node whose name matches, ignoring case, and
        /// marks the sync mode as Custom. Unlike SyncMode, it neither calls UpdateSync nor stores
        /// the configuration.
        /// </summary>
        private object NodeSyncMode(string name, string node)
        {
            var db = GetDb(name);
            var nodes = db.MasterServer.NetworkNodes.Where(n => string.Compare(n.Name,node, StringComparison.OrdinalIgnoreCase)==0).ToList();
            nodes.ForEach(n=>n.Sync = !n.Sync);
            db.Config.SlaveSync = SlaveSync.Custom;
            return Response.AsRedirect(string.Format("/db/status/{0}",name));
        }

        /// <summary>
        /// An unknown mode string is ignored and simply redirects back. A recognized mode is
        /// applied to the master through UpdateSync and then stored, except for Custom, which stays
        /// only in the in-memory configuration.
        /// </summary>
        private object SyncMode(string name, string mode)
        {
            var db = GetDb(name);
            SlaveSync syncMode;
            if (Enum.TryParse(mode, true, out syncMode))
            {
                db.Config.SlaveSync = syncMode;
                db.MasterServer.UpdateSync();
                if (syncMode != SlaveSync.Custom)
                {
                    ServiceStore.PutConfiguration(db.Config);
                }
                    
            }
            return Response.AsRedirect(string.Format("/db/status/{0}", name));
        }

        private object HandleRole(string name, ServerRole role)
        {
            var db = GetDb(name);
            db.ChangeRole(role);

            return Response.AsRedirect(string.Format("/db/status/{0}",name));
            
        }

        /// <summary>
        /// An empty node name is passed through to SwitchOver when the route has no target segment.
        /// </summary>
        private object Switchover(string name, string node = "")
        {
            var db = GetDb(name);
            db.SwitchOver(node);
            return Response.AsRedirect(string.Format("/db/status/{0}",name));
        }

        private object Status(string name)
        {
            var model = new IndexModel(GetDb(name));
            return View["db/status", model];
        }

        /// <summary>
        /// Shows a blank create form whose data location starts at the default data directory.
        /// </summary>
        private object CreateDbView(dynamic arg)
        {
            var model = new CreateServerModel();
            model.DefaultDataDirectory = DefaultDataDirectory;
            model.Config = new DbConfiguration();
            model.Config.Location = DefaultDataDirectory;
            return View["db/create", model];
        }

        /// <summary>
        /// Handles both steps of creating a database. The first post uploads assemblies into a new
        /// temp folder. If the model or configuration type cannot be chosen on its own, the form is
        /// returned with the candidates, and the next post reuses the same folder through
        /// tempfolder.
        /// </summary>
        private object CreateDb(dynamic arg)
        {
            var model = new CreateServerModel();
            dynamic form = Request.Form;
            string tempDataDirectory;
            string tempDir = Path.GetTempPath();
            // Any upload starts a fresh folder named by a new GUID; tempfolder is only reused on a
            // post that has no files.
            if (Request.Files.Any() || string.IsNullOrEmpty(form.tempfolder))
            {
                model.TempFolder = Guid.NewGuid().ToString();
            }
            else
            {
                model.TempFolder = form.tempfolder;
            }
            tempDataDirectory = Path.Combine(tempDir, model.TempFolder);
            try
            {
                // tempfolder comes from the form, so the combined path must resolve to a location
                // strictly inside the temp directory before anything is written there.
                if (!IsInsideFolder(tempDir, tempDataDirectory))
                {
                    throw new ArgumentException("Invalid temp folder");
                }
                var config = new DbConfiguration();
                model.Config = config;
                config.Name = form.Name;
                // Spaces become dashes, so "my db" is stored as "my-db", and the duplicate check
                // uses the dashed name.
                config.Name = config.Name.Replace(" ", "-");
                if (GetDb(config.Name) != null)
                {
                    config.Location = DefaultDataDirectory;
                    model.Errors.Add("Db with that name already exist");
                    return View["db/create", model];
                }
                // Unless Edit is set, the database gets its own subfolder: DataDirectory "C:\data"
                // and name "my-db" give "C:\data\my-db".
                config.Location = (form.Edit ? form.DataDirectory : Path.Combine(form.DataDirectory, config.Name));
                config.ModelType = form.TypeName;

                SaveFiles(tempDataDirectory, Request.Files);

                config.NativeEndpoint = Endpoint.Parse(form.Native, EndpointDefaults.Native);
                config.LocalSyncEndpoint = Endpoint.Parse(form.LocalSync, EndpointDefaults.LocalSync);
                if (!string.IsNullOrEmpty(form.RemoteSync))
                {
                    config.RemoteSyncEndpoint = Endpoint.Parse(form.RemoteSync, null);
                }
                config.Role = (ServerRole)Enum.Parse(typeof(ServerRole), form.Role);
                config.AutoStart = form.AutoStart;
                ValidateEndpoints(config);
                //No model type was posted, try to find what to load
                if (string.IsNullOrEmpty(form.Type))
                {
                    // Exactly one Model subtype among the uploaded assemblies is picked
                    // automatically. Zero or several are put in AvailableTypes, and that non-null
                    // list sends the form back for a choice.
                    var types = GetTypes(tempDataDirectory, typeof(Model));
                    if (types.Count == 1)
                    {
                        config.ModelType = types.First();
                    }
                    else
                    {
                        //Let the client select the right one
                        model.AvailableTypes = types;
                    }
                }
                else
                {
                    config.ModelType = form.Type;
                }

                if (string.IsNullOrEmpty(form.ConfigType))
                {
                    var configs = GetTypes(tempDataDirectory, typeof(EngineConfiguration));
                    if (configs.Count == 1)
                    {
                        config.ConfigurationType = configs.First();
                    }
                    else if(configs.Count > 1) //if it is more than one they will have to select one of them
                    {
                        model.AvailableConfigurations = configs;
                    }
                    else if(configs.Count == 0) //None was found, use the default engine configuration
                    {
                        config.ConfigurationType = null;
                    }

                }
                else
                {
                    // "none" is the form's way of asking for the default engine configuration,
                    // which is stored as a null type.
                    config.ConfigurationType = form.ConfigType != "none" ? form.ConfigType : null;
                }

                // Leaving here keeps the temp folder so the next post can finish with the same
                // uploaded files.
                if (model.AvailableTypes != null || model.AvailableConfigurations != null)
                {
                    model.Editing = true;
                    return View["db/create", model];
                }
                if (!Directory.Exists(config.BinLocation))
                {
                    Directory.CreateDirectory(config.BinLocation);
                }
                foreach (var file in Directory.GetFiles(tempDataDirectory))
                {
                    // Existing files in the bin folder are overwritten by the uploaded ones.
                    File.Copy(file, Path.Combine(config.BinLocation, Path.GetFileName(file)), true);
                }
                // Only the file name of the assembly that defines the type is stored, relative to
                // BinLocation.
                config.ModelAssembly = GetAssemblyFileForType(config.BinLocation, config.ModelType, typeof(Model));
                if (!string.IsNullOrEmpty(config.ConfigurationType))
                {
                    config.ConfigurationAssembly = GetAssemblyFileForType(config.BinLocation, config.ConfigurationType,
                        typeof(EngineConfiguration));
                }

                var server = config.CreateServer();
                SetDb(config.Name, server);
                return Response.AsRedirect(string.Format("/db/status/{0}", config.Name));
            }
            catch (Exception ex)
            {
                // On a first-step failure the default directory is restored for the form; during
                // type selection the model keeps what was already chosen.
                if (!model.Editing)
                {
                    //Not yet selecting types, show the default data directory again
                    model.DefaultDataDirectory = DefaultDataDirectory;
                }
                model.Errors.Add(ex.Message);
                return View["db/create", model];
            }
        }

        /// <summary>
        /// Both paths are made absolute, and the base gets a trailing separator so "C:\Temp2" does
        /// not count as inside "C:\Temp". The comparison ignores case, and the path must be longer
        /// than the base, so the base folder itself is rejected.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var basePath = Path.GetFullPath(baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            var fullPath = Path.GetFullPath(path);
            return fullPath.Length > basePath.Length && fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Native and LocalSync must name a concrete host because "*" is refused; RemoteSync is not
        /// checked here.
        /// </summary>
        private void ValidateEndpoints(DbConfiguration config)
        {
            if (config.NativeEndpoint.Host == "*")
            {
                throw new NotSupportedException("Native have to bind to specific address");
            }
            if (config.LocalSyncEndpoint.Host == "*")
            {
                throw new NotSupportedException("LocalSync have to bind to specific address");
            }
          
        }


        /// <summary>
        /// Returns the file name, not the full path, of the first DLL in location that exposes
        /// typeName as a subtype of subType, matched case-insensitively. OrigoDB.core.dll is
        /// skipped, and an empty string means no match.
        /// </summary>
        public static string GetAssemblyFileForType(string location, string typeName, Type subType)
        {
            foreach (var file in Directory.GetFiles(location, "*.dll").Select(Path.GetFileName).Where(f => !f.Equals("OrigoDB.core.dll", StringComparison.OrdinalIgnoreCase)))
            {

                var assemblyPath = Path.Combine(location, file);
                var types = AssemblyHelper.GetTypesFromAssembly(assemblyPath, subType);
                if (types.Any(t => t.Equals(typeName, StringComparison.OrdinalIgnoreCase)))
                {
                    return file;
                }
            }

            return string.Empty;

        }

        /// <summary>
        /// Collects the names of subType subtypes from every DLL in location except
        /// OrigoDB.core.dll. The result is empty when none are found; names found in several
        /// assemblies appear once for each assembly.
        /// </summary>
        public static List<string> GetTypes(string location, Type subType)
        {
            var result = new List<string>();
            foreach (var file in Directory.GetFiles(location, "*.dll").Select(Path.GetFileName).Where(f => !f.Equals("OrigoDB.core.dll", StringComparison.OrdinalIgnoreCase)))
            {
                var assemblyPath = Path.Combine(location, file);
                var types = AssemblyHelper.GetTypesFromAssembly(assemblyPath, subType);
                if (types.Count > 0)
                {
                    result.AddRange(types);
                }
            }

            return result; 
        }

        /// <summary>
        /// The name is URL-decoded here before the stored configuration is looked up, while EditDb
        /// uses the route value as it arrives.
        /// </summary>
        private object EditDbView(string name)
        {
            var model = new CreateServerModel();
            model.DefaultDataDirectory = DefaultDataDirectory;
            var dbname =  HttpUtility.UrlDecode(name);
            var config = ServiceStore.GetConfiguration(dbname);
            model.Config = config;
            model.Editing = true;
            return View["db/edit", model];
        }

        /// <summary>
        /// Applies edited endpoints, role and auto start to the stored configuration, then builds a
        /// new server and registers it under the same name.
        /// </summary>
        private object EditDb(string name)
        {
            dynamic form = Request.Form;
            var config = ServiceStore.GetConfiguration(name);
            try
            {
                config.NativeEndpoint = Endpoint.Parse(form.Native, EndpointDefaults.Native);
                config.LocalSyncEndpoint = Endpoint.Parse(form.LocalSync, EndpointDefaults.LocalSync);
                if (!string.IsNullOrEmpty(form.RemoteSync))
                {
                    config.RemoteSyncEndpoint = Endpoint.Parse(form.RemoteSync, null);
                }
                config.Role = (ServerRole) Enum.Parse(typeof (ServerRole), form.Role);
                config.AutoStart = form.AutoStart;
                ValidateEndpoints(config);
            }
            catch (Exception ex)
            {
                // Fields parsed before the failing one have already been written to config, so the
                // re-shown form reflects those partial changes.
                var model = new CreateServerModel();
                model.Editing = true;
                model.Config = config;
                model.Errors.Add(ex.Message);
                return View["db/edit",model];
            }
            var server = config.CreateServer();
            
            SetDb(config.Name, server);

            return Response.AsRedirect(string.Format("/db/status/{0}",config.Name));
        }

        /// <summary>
        /// Maps the state segment, ignoring case: pause and stop both call Stop, start calls Start,
        /// and any other value only redirects back.
        /// </summary>
        private object HandleState(string name, string state)
        {
            var db = GetDb(name);
            try
            {
                state = state.ToLower();
                if (state == "pause" || state == "stop")
                {
                    db.Stop();
                }
                else if (state == "start")
                {
                    // Starting is refused while any database is active, so at most one runs at a
                    // time through this route; the error is shown on the status page of the
                    // database being started.
                    var loaded = GetActiveDbs().FirstOrDefault();
                    if (loaded != null)
                    {
                        var errorModel = new IndexModel(db);
                        errorModel.Errors.Add("Please stop the loaded db before loading this db.");
                        return View["db/status", errorModel];
                    }
                    db.Start();
                }
                return Response.AsRedirect(string.Format("/db/status/{0}",name));
            }
            catch (Exception ex)
            {
                var model = new IndexModel(db);
                model.Errors.Add(ex.Message);
                return View["db/status", model];
            }
        }
    }
}
