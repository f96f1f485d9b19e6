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
            var settings = TestServer.WriteSettings(port, TestServer.FreePort());
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var start = new ProcessStartInfo("mono", Path.Combine(folder, "origodb.server.exe") + " --console " + settings)
            {
                UseShellExecute = false, RedirectStandardInput = true, WorkingDirectory = folder
            };
            using (var process = Process.Start(start))
            {
                string page = null;
                for (int i = 0; page == null && i < 100; i++)
                {
                    try { page = new Browser(port).Get("/"); }
                    catch (WebException) { Thread.Sleep(200); }
                }
                Assert.Contains("name=\"DefaultDataDirectory\"", page);
                Assert.Contains("name=\"PasswordCopy\"", page);
                process.StandardInput.WriteLine("exit");
                Assert.True(process.WaitForExit(20000));
            }
        }
    }
}
