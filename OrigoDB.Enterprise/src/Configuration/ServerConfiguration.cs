using System;
using System.IO;
using System.Xml.Linq;

namespace OrigoDB.Enterprise.Configuration
{
    /// <summary>
    /// The program's XML settings file, one element per key under the root, e.g.
    /// &lt;adminport&gt;8080&lt;/adminport&gt;. A relative path is taken from the program's folder.
    /// A value set is written back to the file.
    /// </summary>
    public class ServerConfiguration
    {
        private readonly string _path;
        private readonly XDocument _document;

        public ServerConfiguration(string path)
        {
            _path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            _document = XDocument.Load(_path);
        }

        /// <summary>The value of key, or null when the file has none.</summary>
        public string this[string key]
        {
            get
            {
                var element = _document.Root.Element(key);
                return element == null ? null : element.Value;
            }
            set
            {
                lock (_document)
                {
                    _document.Root.SetElementValue(key, value);
                    _document.Save(_path);
                }
            }
        }

        public string AdminHost { get { return this["adminhost"]; } }
        public string AdminPort { get { return this["adminport"]; } }
        public string ApiHost { get { return this["apihost"]; } set { this["apihost"] = value; } }
        public string ApiPort { get { return this["apiport"]; } set { this["apiport"] = value; } }
        public string DefaultDataDirectory { get { return this["datadirectory"]; } set { this["datadirectory"] = value; } }
    }
}
