/*
 * Serves a JSON API under /api/1. POST /{dbname} runs a LINQ query string with its arguments. POST
 * /{dbname}/{type} deserializes the body into a Command or Query type found in the database's
 * configured assembly and executes it. Both handlers first pass IsRequestAllowed, then wrap the
 * result or the exception message in an ApiResponse with an ok flag and the server state in lower
 * case. A command sent to a Slave gets a temporary redirect to the API endpoint held in its
 * SlaveServer info instead of running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using OrigoDB.Core;
using OrigoDB.Enterprise.Configuration;
using OrigoDB.Enterprise.Networking;
using OrigoDB.Enterprise.Networking.Server;
using OrigoDB.Enterprise.Tools;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses;
using Newtonsoft.Json;
using System.Linq;

namespace OrigoDB.Enterprise.Web
{
  /// <summary>
    ///   Api module attached to AdminServer. Responds to api requests by executing
    ///   commands and queries against the requested db.
    /// </summary>
    public class ApiModule : WebModule
    {
      /// <summary>
      /// Static, so every module instance shares it. The key is the assembly path, compared
      /// case-insensitively. Each entry holds only the Command and Query subclasses, so an assembly
      /// is loaded and scanned once per path.
      /// </summary>
      static Dictionary<string, Type[]> _types = new Dictionary<string, Type[]>(StringComparer.OrdinalIgnoreCase);

      public ApiModule()
        : base("/api/1", false)
      {
        Post["/{dbname}"] = a => HandleLinq(a.dbname);
        Post["/{dbname}/{type}"] = a => HandleExecute(a.dbname, a.type);
      }

      object HandleLinq(string dbname)
      {
        var db = GetDb(dbname);
        Response response;
        // A rejected request returns the error response built by IsRequestAllowed, without binding
        // the body.
        if (!IsRequestAllowed(db, out response))
        {
          return response;
        }

        LinqQuery request = this.Bind();
        try
        {
          // Arguments arrive as strings and go through LinqQuery.GetArguments; an exception during
          // execution becomes an ok=false response holding its message.
          object result = db.Execute(request.Query, request.GetArguments());
          response = CreateResponseObj(result, db);
        }
        catch (Exception ex)
        {
          response = CreateErrorObj(ex.Message, db);
        }
        return response;
      }


      private static Response CreateResponseObj(object result, IClusterServer db)
      {
        var response = new ApiResponse();
        response.result = result;
        response.ok = true;
        // The enum name in lower case; for example ServerState.Inactive gives "inactive".
        response.state = db.State.ToString().ToLower();
        Response jsonResponse = JsonHelper.ToJson(response, false);
        jsonResponse.ContentType = "application/json";
        return jsonResponse;
      }

      private static Response CreateErrorObj(string message, IClusterServer db)
      {
        var response = new ApiResponse();
        response.ok = false;
        response.result = message.Trim();
        response.state = db.State.ToString().ToLower();
        Response jsonResponse = JsonHelper.ToJson(response, false);
        jsonResponse.ContentType = "application/json";
        return jsonResponse;
      }

      /// <summary>
      /// The checks run in order and the first match wins: Transitioning, then Inactive, then the
      /// Standby role. The method returns true only when no error response was created.
      /// </summary>
      private bool IsRequestAllowed(IClusterServer db, out Response response)
      {
        response = null;

        //ensure db is up and can respond to request
        if (db.State == ServerState.Transitioning)
        {
          response = CreateErrorObj("Db is Transitioning", db);
        }
        else if (db.State == ServerState.Inactive)
        {
          response = CreateErrorObj("Db is Inactive", db);
        }
        else if(db.Config.Role == ServerRole.Standby)
        {
          response = CreateErrorObj("Db doesn't accept api calls", db);
        }
        return response == null;
      }

      private Type GetTypeForRequest(string assemblyPath, string typeName)
      {
        //cached
        lock (_types)
        {
          // On a cache miss the assembly is loaded and all its types are scanned; the lock keeps
          // concurrent requests from racing on the shared dictionary.
          if (!_types.ContainsKey(assemblyPath))
            _types[assemblyPath] = AssemblyHelper
                                     .LoadAssembly(assemblyPath)
                                     .GetTypes()
                                     .Where(t => t.IsSubclassOf(typeof (Command)) || t.IsSubclassOf(typeof (Query)))
                                     .ToArray();
          // Matches on the simple type name, ignoring case, so "addcustomer" finds AddCustomer; if
          // two types share a name in different namespaces, the first one wins; no match gives
          // null.
          return
            _types[assemblyPath].FirstOrDefault(t => t.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase));
        }
      }

      object HandleExecute(string dbName, string type)
      {
       
         var db = GetDb(dbName);
        Response response;
        if (!IsRequestAllowed(db, out response))
        {
          return response;
        }
      
        //create type from body
        Type actionType = GetTypeForRequest(db.Config.AssemblyPath, type);

        if (actionType == null)
        {
          return CreateErrorObj("No such type : " + type, db);
        }

        object action;
        using (var reader = new StreamReader(Request.Body))
        {
          // The whole body is read and deserialized as the resolved type, so the JSON has to match
          // that type's shape.
          action = JsonHelper.FromJson(reader.ReadToEnd(), actionType);
        }

        object result = null;

        try
        {
          // If deserialization yields null, neither branch runs and the response is ok with a null
          // result.
          if (action is Command)
          {
            // never allow writes to slaves or standby
            if (db.Config.Role == ServerRole.Slave || db.Config.Role == ServerRole.Standby)
            {
              Endpoint master = db.SlaveServer.Info.ApiEndpoint;
              string name = db.SlaveServer.Info.Name;
              return Response.AsRedirect(string.Format("http://{0}:{1}/api/1/{2}/{3}", master.Host, master.Port, name, type), RedirectResponse.RedirectType.Temporary);
            }
            result = db.Execute(action as Command);
          }
          else if (action is Query)
          {
            result = db.Execute(action as Query);
          }
        }
        catch (Exception ex)
        {
          return CreateErrorObj(ex.Message, db);
        }
        return CreateResponseObj(result, db);
      }

      private static string BuildProxy(string type, string assemblyPath, IClusterServer db)
      {
        var methods = AssemblyHelper.LoadAssembly(assemblyPath).GetType(type).GetMethods(BindingFlags.Public);

        var web = AdminServer.Instance.WebEndpoint;
        const string modelTemplate = @"var model = {{
{0}
}}";

        const string methodTemplate = @"var {0} = function({1})";
        const string methodBodyTemplate = @"{{
{0}
}}";

        var methodBuilder = new List<string>();
        var argsBuilder = new List<string>();
        foreach (var method in methods)
        {
          argsBuilder.Clear();
          var args = method.GetParameters();
          foreach (var arg in args)
          {
            argsBuilder.Add(arg.Name.ToLower());

          }

          var methodString = String.Format(methodTemplate, method.Name.ToLower(), String.Join(", ", argsBuilder));
          var body = String.Format(methodBodyTemplate, "");
          methodBuilder.Add(body);
        }

        var modelString = String.Format(modelTemplate, String.Join(",\r\n", methodBuilder));

        return modelString;
      }

    /// <summary>
    /// The envelope both handlers return; its lower-case property names are what the response body
    /// is built from.
    /// </summary>
    private class ApiResponse
    {
      public bool ok { get; set; }
      public object result { get; set; }
      public string state { get; set; }
    }

    /// <summary>
    /// The request body for the LINQ route: the query text plus its arguments as strings.
    /// </summary>
    private class LinqQuery
    {
      public string Query { get; set; }
      public List<string> Args { get; set; }

      //array of strings. if something parses as int => int
      public object[] GetArguments()
      {
        var args = new List<object>();
        if (Args != null)
        {
          int i;
          foreach (var arg in Args)
          {
            // Example: ["42", "-7", "4.2", "abc"] gives [42, -7, "4.2", "abc"]; values outside the
            // Int32 range stay strings, and null Args gives an empty array.
            if (Int32.TryParse(arg, out i))
              args.Add(i);
            else
              args.Add(arg);
          }
        }
        return args.ToArray();
      }

    }
    }
}
