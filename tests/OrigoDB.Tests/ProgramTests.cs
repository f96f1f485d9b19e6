/*
 * Checks the server from outside. The console test runs the executable under mono as a child
 * process, and ServiceTests drive the service class in process. Both expect the wizard page on the
 * configured admin port, and expect stopping to end the process or free the port. The install test
 * checks how the service command line is quoted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace OrigoDB.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Console_action_serves_the_wizard_and_ends_on_exit()
        {
            var port = TestServer.FreePort();
            // The returned settings path, holding the admin port and a second free port, is passed
            // as the program's last argument.
            var settings = TestServer.WriteSettings(port, TestServer.FreePort());
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            // Standard input is redirected so that the test can type exit, and redirection
            // requires UseShellExecute to be false.
            var start = new ProcessStartInfo("mono", Path.Combine(folder, "origodb.server.exe") + " --console " + settings)
            {
                UseShellExecute = false, RedirectStandardInput = true, WorkingDirectory = folder
            };
            using (var process = Process.Start(start))
            {
                string page = null;
                // The loop polls up to 100 times at 200 ms, about 20 s, while the process starts.
                // A WebException means nothing is listening yet. If nothing ever answers, page
                // stays null and the assertion fails.
                for (int i = 0; page == null && i < 100; i++)
                {
                    try { page = new Browser(port).Get("/"); }
                    catch (WebException) { Thread.Sleep(200); }
                }
                Assert.Contains("name=\"DefaultDataDirectory\"", page);
                Assert.Contains("name=\"PasswordCopy\"", page);
                // The line "exit" on standard input ends console mode. The process gets 20 s to
                // quit.
                process.StandardInput.WriteLine("exit");
                Assert.True(process.WaitForExit(20000));
            }
        }
    }
}

namespace OrigoDB.Tests
{
    public class ServiceTests
    {
        /// <summary>Starts and stops the service as the service manager does.</summary>
        private class ManagedService : OrigoDB.Service.AdminService
        {
            /// <summary>
            /// OnStart and OnStop are protected, so this subclass exposes them. The settings come
            /// through the constructor, and OnStart gets an empty array.
            /// </summary>
            public ManagedService(string[] args) : base(args) { }
            public void ManagerStart() { OnStart(new string[0]); }
            public void ManagerStop() { OnStop(); }
        }

        [Fact]
        public void Install_passes_each_service_argument_as_one_token()
        {
            // Args is static and must be set before Install. The space in the path tests the
            // quoting.
            OrigoDB.Service.ProjectInstaller.Args = new[] {"/data/my settings.xml"};
            var installer = new OrigoDB.Service.ProjectInstaller {Context = new System.Configuration.Install.InstallContext()};
            installer.Context.Parameters["assemblypath"] = "/opt/origodb.server.exe";
            installer.Install(new System.Collections.Hashtable());
            // Install rewrites assemblypath to the quoted executable, then --service, then each
            // argument quoted as one token.
            Assert.Equal("\"/opt/origodb.server.exe\" --service \"/data/my settings.xml\"", installer.Context.Parameters["assemblypath"]);
        }

        [Fact]
        public void Service_serves_the_admin_page_on_start_and_closes_the_port_on_stop()
        {
            var port = TestServer.FreePort();
            var service = new ManagedService(new[] {TestServer.WriteSettings(port, TestServer.FreePort())});
            service.ManagerStart();
            Assert.Contains("name=\"DefaultDataDirectory\"", new Browser(port).Get("/"));
            service.ManagerStop();
            // After the stop, nothing listens on the admin port, so the connection throws.
            Assert.Throws<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient("127.0.0.1", port));
        }
    }
}
