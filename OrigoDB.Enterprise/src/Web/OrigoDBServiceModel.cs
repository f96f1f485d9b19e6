/*
 * OrigoDB model holding the admin server's state: the license, database configurations keyed by
 * name, saved web queries grouped by type and then by name, and one password hash. Configuration
 * names, query types and query names are looked up ignoring case.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using OrigoDB.Core;
using OrigoDB.Core.Utilities;
using OrigoDB.Enterprise.Configuration;
using System.Xml.Serialization;
using System.Security.Cryptography;


#endregion

namespace OrigoDB.Enterprise.Web
{
    [Serializable]
    public class OrigoDBServiceModel : Model
    {
        private License _license;
        private readonly Dictionary<string, DbConfiguration> _serverConfigurations = new Dictionary<string, DbConfiguration>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Dictionary<string, WebQuery>> _webQueries = new Dictionary<string, Dictionary<string, WebQuery>>(StringComparer.OrdinalIgnoreCase);
        private string _password = string.Empty;

        protected override internal void SnapshotRestored()
        {
            // A restored snapshot can leave _webQueries null; it is recreated empty so the query
            // methods can index it without a null check.
            if (_webQueries == null)
                _webQueries = new Dictionary<string, Dictionary<string, WebQuery>>(StringComparer.OrdinalIgnoreCase);
        }

        public License GetLicense()
        {
            return _license;
        }

        public void SetLicense(License license)
        {
            _license = license;
        }

        /// <summary>
        /// An unknown name is a no-op.
        /// </summary>
        public void DeleteConfiguration(string configName)
        {
            if (!_serverConfigurations.ContainsKey(configName))
                return;
            _serverConfigurations.Remove(configName);
        }

        public void PutConfiguration(DbConfiguration config)
        {
            // Only one configuration keeps AutoStart: saving one with the flag clears it on every
            // stored configuration, including an older entry under the same name, before this one
            // is stored under its Name.
            if (config.AutoStart)
                _serverConfigurations.Values.ToList().ForEach(v => v.AutoStart = false);
            _serverConfigurations[config.Name] = config;
        }

        public List<WebQuery> QueriesForType(string type)
        {
            // Returns a new list, so changes to it don't touch the model; an unknown type gives an
            // empty list.
            if (_webQueries.ContainsKey(type))
                return _webQueries[type].Values.ToList();
            return new List<WebQuery>();
        }

        public WebQuery GetQuery(string type, string name)
        {
            // Null when either the type or the name is missing.
            if (_webQueries.ContainsKey(type) && _webQueries[type].ContainsKey(name))
                return _webQueries[type][name];
            return null;
        }

        public void SetQuery(string type, WebQuery query)
        {
            // The inner dictionary is created on first use for a type; a query with an existing
            // name replaces the old one.
            if (!_webQueries.ContainsKey(type))
                _webQueries.Add(type, new Dictionary<string, WebQuery>(StringComparer.OrdinalIgnoreCase));

            _webQueries[type][query.Name] = query;
        }

        public void RemoveQuery(string type, string name)
        {
            if (_webQueries.ContainsKey(type))
                _webQueries[type].Remove(name);
        }

        public DbConfiguration GetConfiguration(string name)
        {
            DbConfiguration config;
            _serverConfigurations.TryGetValue(name, out config);
            return config;
        }

        /// <summary>
        /// Returns the live dictionary, so changes made by a caller modify the model directly.
        /// </summary>
        public Dictionary<string, DbConfiguration> AllConfigurations()
        {
            return _serverConfigurations;
        }

        public bool HasConfiguration(string name)
        {
            return _serverConfigurations.ContainsKey(name);
        }

        public void SetPassword(string username, string hashedPassword)
        {
            // The username is ignored; one hash is shared by every user.
            _password = hashedPassword;
        }

        public bool ValidatePassword(string username, string password)
        {
            // An empty stored hash means no password is set, so any password validates.
            if (string.IsNullOrEmpty(_password))
                return true;
            return HashUtility.Verify(password, _password, 8);
        }
    }
}
