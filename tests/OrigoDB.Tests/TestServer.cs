/*
 * Test helpers: free loopback ports, temporary folders and settings files; a cookie-keeping HTTP
 * client; and Admin, which starts the static AdminServer on those settings, completes its setup
 * form and stops it on dispose. A test builds an Admin, usually calls RunningDb to license, create
 * and start a db, then drives the admin site through Admin.Browser and the API through a second
 * Browser on ApiPort. Because the server is reached through the single AdminServer.Instance, test
 * parallelization is turned off for the assembly.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OrigoDB.Tests
{
    /// <summary>Settings files, data folders and free loopback ports for the tests.</summary>
    public static class TestServer
    {
        public static int FreePort()
        {
            // Port 0 lets the operating system pick an unused port; the listener is stopped at
            // once so the server can bind that port later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string NewFolder()
        {
            // The N format gives 32 hex digits without dashes, so each call gets a new folder
            // under the temp path.
            var folder = Path.Combine(Path.GetTempPath(), "origodb-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A settings file with admin and API hosts on 127.0.0.1 and the given ports.</summary>
        public static string WriteSettings(int adminPort, int apiPort, string dataDirectory = null)
        {
            var path = Path.Combine(NewFolder(), "settings.xml");
            // The datadirectory element is written only when a directory is given; without it
            // ServerConfiguration reports DefaultDataDirectory as null, as RuleTests expects.
            File.WriteAllText(path, "<origodb><adminhost>127.0.0.1</adminhost><adminport>" + adminPort +
                "</adminport><apihost>127.0.0.1</apihost><apiport>" + apiPort + "</apiport>" +
                (dataDirectory == null ? "" : "<datadirectory>" + dataDirectory + "</datadirectory>") + "</origodb>");
            return path;
        }
    }
}

namespace OrigoDB.Tests
{
    /// <summary>A browser-like HTTP client keeping cookies; follows redirects unless told not to.</summary>
    public class Browser
    {
        /// <summary>
        /// Shared by every request, so a cookie set by one answer is sent with the next.
        /// </summary>
        private readonly System.Net.CookieContainer _cookies = new System.Net.CookieContainer();
        private readonly string _origin;

        public Browser(int port)
        {
            _origin = "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// Status, Location and Headers describe the last answer; Location matters when redirects
        /// are not followed.
        /// </summary>
        public int Status { get; private set; }
        public string Location { get; private set; }
        public WebHeaderCollection Headers { get; private set; }

        public string Get(string path, bool follow = true, string header = null)
        {
            return Send("GET", path, null, null, follow, header);
        }

        /// <summary>Posts form fields "a=1&amp;b=2" (already encoded), or a body of the given content type.</summary>
        public string Post(string path, string body, string contentType = "application/x-www-form-urlencoded", bool follow = true)
        {
            return Send("POST", path, System.Text.Encoding.UTF8.GetBytes(body), contentType, follow, null);
        }

        /// <summary>Posts multipart/form-data with the given fields and files (name, file path).</summary>
        public string PostMultipart(string path, string[][] fields, params string[][] files)
        {
            // A GUID in the boundary makes it unlikely to appear inside field values or file
            // bytes.
            var boundary = "----test" + Guid.NewGuid().ToString("N");
            var body = new MemoryStream();
            Action<string> write = text => { var b = System.Text.Encoding.UTF8.GetBytes(text); body.Write(b, 0, b.Length); };
            // Each field is a pair of name and value; each file is a pair of form name and path,
            // sent under its bare file name with the file's raw bytes.
            foreach (var field in fields)
                write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field[0] + "\"\r\n\r\n" + field[1] + "\r\n");
            foreach (var file in files)
            {
                write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + file[0] + "\"; filename=\"" + Path.GetFileName(file[1]) +
                      "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                var bytes = File.ReadAllBytes(file[1]);
                body.Write(bytes, 0, bytes.Length);
                write("\r\n");
            }
            write("--" + boundary + "--\r\n");
            return Send("POST", path, body.ToArray(), "multipart/form-data; boundary=" + boundary, true, null);
        }

        private string Send(string method, string path, byte[] body, string contentType, bool follow, string header)
        {
            var request = (HttpWebRequest) WebRequest.Create(_origin + path);
            request.Method = method;
            request.CookieContainer = _cookies;
            // With follow false the redirect answer itself is returned, and its status and
            // Location are kept for the test.
            request.AllowAutoRedirect = follow;
            if (header != null) request.Headers.Add(header);
            if (body != null)
            {
                request.ContentType = contentType;
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse) request.GetResponse();
            }
            catch (WebException e)
            {
                // An error status still carries a response, which is read like any other so tests
                // can assert on error pages; only failures with no response, such as a refused
                // connection, are rethrown.
                if (e.Response == null) throw;
                response = (HttpWebResponse) e.Response;
            }
            using (response)
            {
                Status = (int) response.StatusCode;
                Location = response.Headers["Location"];
                Headers = response.Headers;
                return new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
        }
    }
}

namespace OrigoDB.Tests
{
    using OrigoDB.Enterprise.Web;

    /// <summary>AdminServer started in the test process on free ports, its wizard done with the password "secret1".</summary>
    public sealed class Admin : IDisposable
    {
        public const string Password = "secret1";

        public Admin(bool configure = true)
        {
            // Every Admin gets its own ports, data folder and settings file, so tests share no
            // files.
            Port = TestServer.FreePort();
            ApiPort = TestServer.FreePort();
            DataDirectory = TestServer.NewFolder();
            Settings = TestServer.WriteSettings(Port, ApiPort);
            AdminServer.Start(new[] {Settings});
            Browser = new Browser(Port);
            // The form posted to / is the setup form: it sets the data directory and the admin
            // password, and any cookie it answers with stays in Browser for later requests.
            if (configure)
                Browser.Post("/", "DefaultDataDirectory=" + Uri.EscapeDataString(DataDirectory) + "&Password=" + Password + "&PasswordCopy=" + Password);
        }

        public int Port { get; private set; }
        public int ApiPort { get; private set; }
        public string DataDirectory { get; private set; }
        public string Settings { get; private set; }
        public Browser Browser { get; private set; }

        /// <summary>Stops the server and starts a new one on the same settings; a new browser, logged off.</summary>
        public void Restart()
        {
            // Stop comes first so the new server can bind the same ports; the new Browser starts
            // with no cookies.
            AdminServer.Instance.Stop();
            AdminServer.Start(new[] {Settings});
            Browser = new Browser(Port);
        }

        /// <summary>Hands a licence allowing 127.0.0.1 to the service store: tests begin behind the licence check.</summary>
        public void License()
        {
            var license = new OrigoDB.Enterprise.Configuration.License();
            license.Hosts.Add("127.0.0.1");
            AdminServer.Instance.ServiceStore.SetLicense(license);
        }

        /// <summary>Creates a db of the example model through /db/create; returns the page answered.</summary>
        public string CreateDb(string name, int nativePort, int syncPort, string role = "Standalone", string remoteSync = "", string autoStart = "")
        {
            // ExampleModel.dll is read from the test output folder and uploaded in the files
            // field.
            return Browser.PostMultipart("/db/create", new[]
            {
                new[] {"Name", name}, new[] {"DataDirectory", DataDirectory}, new[] {"Native", "127.0.0.1:" + nativePort},
                new[] {"LocalSync", "127.0.0.1:" + syncPort}, new[] {"RemoteSync", remoteSync}, new[] {"Role", role}, new[] {"AutoStart", autoStart}
            }, new[] {"files", System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExampleModel.dll")});
        }

        /// <summary>A licence, and a db of the example model created and started.</summary>
        public void RunningDb(string name, int nativePort = 0, int syncPort = 0, string role = "Standalone", string remoteSync = "")
        {
            License();
            // A port of 0 means a free one is picked.
            CreateDb(name, nativePort == 0 ? TestServer.FreePort() : nativePort, syncPort == 0 ? TestServer.FreePort() : syncPort, role, remoteSync);
            Browser.Get("/db/state/" + name + "/start");
            // The link only requests the start, so the db is polled until its state turns Active.
            WaitFor(() => AdminServer.Instance.Dbs[name].State == OrigoDB.Enterprise.Networking.Server.ServerState.Active);
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for up to 150 tries, about 15 seconds; the final check turns a
            // timeout into a failed assertion rather than a silent return.
            for (int i = 0; i < 150 && !condition(); i++) System.Threading.Thread.Sleep(100);
            Assert.True(condition());
        }

        public void Dispose()
        {
            // Stops the single server instance so the next test can start its own.
            AdminServer.Instance.Stop();
        }
    }
}
