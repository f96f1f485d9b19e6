/*
 * Drives the admin web server end to end over HTTP, through the browser that the Admin helper
 * holds. The areas covered are the setup wizard, logon and password reset, settings, the license
 * page, and db create, edit, start, role change, detach and attach. Each test builds a fresh Admin
 * inside a using block, so every case starts from its own data directory and server. The
 * assertions read the returned HTML and also the AdminServer.Instance singleton (Dbs,
 * ServiceStore, License), so each outcome is checked both on the page and in server state.
 * Admin.Restart checks what survives a restart, and some calls must run in order: a license before
 * a start, and a stop before a detach.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using OrigoDB.Enterprise.Networking.Server;
using OrigoDB.Enterprise.Web;
using Xunit;

namespace OrigoDB.Tests
{
    public class AdminTests
    {
        /// <summary>
        /// Reads the state from the live server object instead of the page, so a check does not
        /// depend on the markup or on when the page was rendered.
        /// </summary>
        private static ServerState StateOf(string db)
        {
            return AdminServer.Instance.Dbs[db].State;
        }

        [Fact]
        public void Wizard_refuses_bad_input_then_creates_the_store_and_logs_on()
        {
            using (var admin = new Admin(false))
            {
                var browser = admin.Browser;
                // The path is escaped because it goes into a form-encoded body, where characters
                // such as '/' or '&' would otherwise break the field.
                var directory = "DefaultDataDirectory=" + Uri.EscapeDataString(admin.DataDirectory);
                // The same three-character string is given in both fields, so only the length
                // check can fail here and not the match check.
                Assert.Contains("Password to short", browser.Post("/", directory + "&Password=abc&PasswordCopy=abc"));
                Assert.Contains("Both password fields must contain the same password.", browser.Post("/", directory + "&Password=secret1&PasswordCopy=secret2"));
                // A folder that cannot be created should give an error page. Only the error class
                // is asserted because the message depends on the failure.
                Assert.Contains("class=\"error\"", browser.Post("/", "DefaultDataDirectory=/proc/none&Password=secret1&PasswordCopy=secret1"));
                // None of the three refused posts may leave the store folder behind.
                Assert.False(Directory.Exists(Path.Combine(admin.DataDirectory, ".origo")));
                Assert.Contains("<h1>Dashboard</h1>", browser.Post("/", directory + "&Password=secret1&PasswordCopy=secret1"));
                // One valid post both creates the store and logs the browser on, since it lands on
                // the dashboard without a logon step.
                Assert.True(Directory.Exists(Path.Combine(admin.DataDirectory, ".origo")));
            }
        }

        [Fact]
        public void Wizard_password_still_validates_after_a_restart()
        {
            using (var admin = new Admin())
            {
                // The restart comes first, so the logon has to be checked against the hash that
                // the wizard persisted, not against anything held in memory.
                admin.Restart();
                var browser = admin.Browser;
                // After the restart the browser has no valid session, so the dashboard answers
                // with the logon form.
                Assert.Contains("action=\"/logon\"", browser.Get("/dashboard"));
                Assert.Contains("Wrong password.", browser.Post("/logon", "Password=wrong1"));
                Assert.Contains("<h1>Dashboard</h1>", browser.Post("/logon", "Password=" + Admin.Password));
            }
        }

        [Fact]
        public void Logon_leads_back_to_the_page_asked_for_and_the_reset_file_lets_in_once()
        {
            using (var admin = new Admin())
            {
                var browser = admin.Browser;
                browser.Get("/logoff");
                // Asking for /settings while logged off shows the logon form, and the logon that
                // follows returns to Settings, not to the dashboard.
                Assert.Contains("action=\"/logon\"", browser.Get("/settings"));
                Assert.Contains("<h1>Settings</h1>", browser.Post("/logon", "Password=" + Admin.Password));
                browser.Get("/logoff");
                var reset = Path.Combine(admin.DataDirectory, "resetrootpassword");
                // Only the file's existence matters; its contents are empty. The next request
                // skips the password and goes to Change password, and the file is deleted so it
                // works once.
                File.WriteAllText(reset, "");
                Assert.Contains("<h1>Change password</h1>", browser.Get("/dashboard"));
                Assert.False(File.Exists(reset));
            }
        }

        [Fact]
        public void Settings_show_both_endpoints_and_move_the_api_host()
        {
            // The default Admin has already finished the wizard and is logged on, because
            // /settings is read with no logon step.
            using (var admin = new Admin())
            {
                var browser = admin.Browser;
                var page = browser.Get("/settings");
                Assert.Contains("127.0.0.1:" + admin.Port, page);
                Assert.Contains("127.0.0.1:" + admin.ApiPort, page);
                // A port that is not a number is refused before anything tries to bind.
                Assert.Contains("Endpoint is malformed", browser.Post("/settings", "ApiEndpoint=127.0.0.1:port"));
                // A db gives the API a route that answers, so a reply of "Db is Inactive" proves
                // which port the API server is listening on.
                admin.CreateDb("todo", TestServer.FreePort(), TestServer.FreePort());
                // Port 0 lets the OS pick a free port. The listener then holds it, so moving the
                // API there must fail with "could not be started".
                var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                taken.Start();
                Assert.Contains("could not be started", browser.Post("/settings", "ApiEndpoint=" + taken.LocalEndpoint));
                taken.Stop();
                // After the failed move the API still answers on its old port.
                Assert.Contains("Db is Inactive", new Browser(admin.ApiPort).Post("/api/1/todo", "{}", "application/json"));
                var apiPort = TestServer.FreePort();
                Assert.Contains("Settings saved!", browser.Post("/settings", "ApiEndpoint=127.0.0.1:" + apiPort));
                // A saved move takes effect at once, and the check after the restart shows that
                // the new endpoint is also persisted.
                Assert.Contains("Db is Inactive", new Browser(apiPort).Post("/api/1/todo", "{}", "application/json"));
                admin.Restart();
                Assert.Contains("Db is Inactive", new Browser(apiPort).Post("/api/1/todo", "{}", "application/json"));
            }
        }

        [Fact]
        public void Password_change_refuses_a_short_one_and_works_at_the_next_logon()
        {
            using (var admin = new Admin())
            {
                var browser = admin.Browser;
                // The password page applies the same length rule as the wizard.
                Assert.Contains("Password to short", browser.Post("/password", "Password=abc&PasswordCopy=abc"));
                browser.Post("/password", "Password=newpass1&PasswordCopy=newpass1");
                browser.Get("/logoff");
                // The old password is refused after the change, so the new hash has replaced it.
                Assert.Contains("Wrong password.", browser.Post("/logon", "Password=" + Admin.Password));
                Assert.Contains("<h1>Dashboard</h1>", browser.Post("/logon", "Password=newpass1"));
            }
        }

        [Fact]
        public void License_that_does_not_verify_is_refused_posted_or_uploaded()
        {
            using (var admin = new Admin())
            {
                var browser = admin.Browser;
                Assert.Contains("Current license: no license", browser.Get("/license"));
                // A signature that does not verify is refused when the license is posted as a text
                // field. The page still reports no license.
                var page = browser.PostMultipart("/license", new[] {new[] {"licensetext", "Hosts: 127.0.0.1\nSignature: 0A0B"}});
                Assert.Contains("The provided license is invalid.", page);
                Assert.Contains("Current license: no license", page);
                var file = Path.Combine(admin.DataDirectory, "license.txt");
                // The same license is written with CRLF line endings and sent as a file upload
                // with no other fields, so the upload path is refused too.
                File.WriteAllText(file, "Hosts: 127.0.0.1\r\nSignature: 0A0B\r\n");
                Assert.Contains("The provided license is invalid.", browser.PostMultipart("/license", new string[0][], new[] {"licensefile", file}));
                // Neither refusal may install a license on the server.
                Assert.Null(AdminServer.Instance.License);
            }
        }

        [Fact]
        public void Create_db_stores_its_config_and_shows_its_status()
        {
            using (var admin = new Admin())
            {
                var native = TestServer.FreePort();
                var page = admin.CreateDb("todo", native, TestServer.FreePort());
                Assert.Contains("<td id=\"name\">todo</td>", page);
                Assert.Contains("<td id=\"role\">Standalone</td>", page);
                Assert.Contains("<td id=\"state\">Inactive</td>", page);
                Assert.Contains("127.0.0.1:" + native, page);
                Assert.Equal("ExampleModel.TodoModel", AdminServer.Instance.ServiceStore.GetConfiguration("todo").ModelType);
                Assert.Contains("/db/status/todo", admin.Browser.Get("/dashboard"));
                // Reusing the name is refused even though the same native port is given, so the
                // name check is reported.
                Assert.Contains("Db with that name already exist", admin.CreateDb("todo", native, TestServer.FreePort()));
            }
        }

        [Fact]
        public void Create_db_with_several_model_types_asks_for_the_type_first()
        {
            using (var admin = new Admin())
            {
                var folder = AppDomain.CurrentDomain.BaseDirectory;
                var fields = new[]
                {
                    new[] {"Name", "two"}, new[] {"DataDirectory", admin.DataDirectory}, new[] {"Native", "127.0.0.1:" + TestServer.FreePort()},
                    new[] {"LocalSync", "127.0.0.1:" + TestServer.FreePort()}, new[] {"Role", "Standalone"}
                };
                // Both uploaded assemblies contain model types, including OrigoDBServiceModel from
                // the server assembly itself. The server therefore answers with a type picker
                // instead of creating the db.
                var page = admin.Browser.PostMultipart("/db/create", fields,
                    new[] {"files", Path.Combine(folder, "ExampleModel.dll")}, new[] {"files", Path.Combine(folder, "OrigoDB.Enterprise.dll")});
                Assert.Contains("<select name=\"Type\">", page);
                Assert.Contains("OrigoDB.Enterprise.Web.OrigoDBServiceModel", page);
                // The hidden tempfolder field carries the already uploaded files into the second
                // post, which sends no files again.
                var temp = Regex.Match(page, "name=\"tempfolder\" value=\"([^\"]*)\"").Groups[1].Value;
                // For the second post the data directory becomes a subfolder named after the db.
                fields[1][1] = Path.Combine(admin.DataDirectory, "two");
                page = admin.Browser.PostMultipart("/db/create", new[]
                {
                    fields[0], fields[1], fields[2], fields[3], fields[4], new[] {"Edit", "true"}, new[] {"tempfolder", temp}, new[] {"Type", "ExampleModel.TodoModel"}
                });
                Assert.Contains("<td id=\"name\">two</td>", page);
                // Only the assembly's file name is stored, not the upload path.
                Assert.Equal("ExampleModel.dll", AdminServer.Instance.ServiceStore.GetConfiguration("two").ModelAssembly);
            }
        }

        [Fact]
        public void Edit_db_changes_endpoints_role_and_auto_start_and_refuses_a_wildcard_host()
        {
            using (var admin = new Admin())
            {
                admin.CreateDb("todo", TestServer.FreePort(), TestServer.FreePort());
                var native = TestServer.FreePort();
                // RemoteSync is sent empty and AutoStart as the string "true", the way the form
                // posts them.
                var page = admin.Browser.Post("/db/edit/todo", "Native=127.0.0.1:" + native + "&LocalSync=127.0.0.1:" + TestServer.FreePort() + "&RemoteSync=&Role=Master&AutoStart=true");
                Assert.Contains("<td id=\"role\">Master</td>", page);
                Assert.Contains("127.0.0.1:" + native, page);
                Assert.True(AdminServer.Instance.ServiceStore.GetConfiguration("todo").AutoStart);
                // A wildcard host for the native endpoint is refused with a message.
                Assert.Contains("Native have to bind to specific address", admin.Browser.Post("/db/edit/todo", "Native=*:1&LocalSync=127.0.0.1:2&Role=Master"));
            }
        }

        [Fact]
        public void Start_needs_a_license_and_only_one_db_runs_at_a_time()
        {
            using (var admin = new Admin())
            {
                admin.CreateDb("one", TestServer.FreePort(), TestServer.FreePort());
                admin.CreateDb("two", TestServer.FreePort(), TestServer.FreePort());
                // Without a license the start is refused and the db stays Inactive.
                var page = admin.Browser.Get("/db/state/one/start");
                Assert.Contains("No license found", page);
                Assert.Equal(ServerState.Inactive, StateOf("one"));
                admin.License();
                admin.Browser.Get("/db/state/one/start");
                // A start completes asynchronously, so the state is polled. A stop is asserted
                // right away because it completes before its page returns.
                Admin.WaitFor(() => StateOf("one") == ServerState.Active);
                // While one db is loaded, starting a second is refused.
                Assert.Contains("Please stop the loaded db before loading this db.", admin.Browser.Get("/db/state/two/start"));
                admin.Browser.Get("/db/state/one/stop");
                Assert.Equal(ServerState.Inactive, StateOf("one"));
            }
        }

        [Fact]
        public void Role_of_a_running_standalone_db_becomes_master()
        {
            using (var admin = new Admin())
            {
                admin.License();
                var sync = TestServer.FreePort();
                admin.CreateDb("todo", TestServer.FreePort(), sync);
                admin.Browser.Get("/db/state/todo/start");
                Admin.WaitFor(() => StateOf("todo") == ServerState.Active);
                // Changing the role of a running standalone db to master is shown on the returned
                // page.
                Assert.Contains("<td id=\"role\">Master</td>", admin.Browser.Get("/db/role/todo/master"));
                // The master server comes up asynchronously after the role change.
                Admin.WaitFor(() => AdminServer.Instance.Dbs["todo"].MasterServer.State == ServerState.Active);
                // Connecting to the sync port proves that the master listens there. TcpClient
                // throws if nothing does, which fails the test.
                new System.Net.Sockets.TcpClient("127.0.0.1", sync).Close();
            }
        }

        [Fact]
        public void Detach_writes_the_config_and_attach_brings_the_db_back()
        {
            using (var admin = new Admin())
            {
                admin.License();
                admin.CreateDb("todo", TestServer.FreePort(), TestServer.FreePort());
                admin.Browser.Get("/db/state/todo/start");
                Admin.WaitFor(() => StateOf("todo") == ServerState.Active);
                // The apostrophe is HTML-encoded in the page. A detach is refused while the db is
                // active.
                Assert.Contains("Can&#39;t detach active Db", admin.Browser.Get("/db/detach/todo?writeconfig=true"));
                admin.Browser.Get("/db/state/todo/stop");
                admin.Browser.Get("/db/detach/todo?writeconfig=true");
                // With writeconfig=true the detach writes db.config into the db's folder under the
                // data directory.
                Assert.True(File.Exists(Path.Combine(admin.DataDirectory, "todo", "db.config")));
                Assert.DoesNotContain("/db/status/todo", admin.Browser.Get("/dashboard"));
                // Attach takes a path relative to the data directory, the same folder the detach
                // wrote to.
                Assert.Contains("<td id=\"name\">todo</td>", admin.Browser.Post("/db/attach/", "Path=todo"));
                Assert.True(AdminServer.Instance.ServiceStore.HasConfiguration("todo"));
            }
        }

        [Fact]
        public void Db_saved_with_auto_start_runs_after_a_restart()
        {
            using (var admin = new Admin())
            {
                admin.License();
                // autoStart is passed as the string the form would post. With a license present,
                // the db starts by itself after the restart.
                admin.CreateDb("todo", TestServer.FreePort(), TestServer.FreePort(), autoStart: "true");
                admin.Restart();
                Admin.WaitFor(() => StateOf("todo") == ServerState.Active);
            }
        }
    }
}
