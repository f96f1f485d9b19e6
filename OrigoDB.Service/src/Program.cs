/*
 * Command-line entry point that dispatches on the first argument, trimmed and lower-cased, to
 * install or uninstall the Windows service, run it under the service manager, or run it in a
 * console window. Each action receives only the arguments after the action flag. Install and
 * Uninstall hand the config path and instance name to ProjectInstaller through its static fields
 * before calling the installer helper, which picks up those values when it builds the installer.
 */
using System;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using OrigoDB.Enterprise.Web;

namespace OrigoDB.Service
{
    static class Program
    {
        //help https://msdn.microsoft.com/en-us/library/system.configuration.install.managedinstallerclass.installhelper(v=vs.110).aspx

        private const string InstallAction = "--install";
        private const string UninstallAction = "--uninstall";
        private const string RunServiceAction = "--service";
        private const string RunConsoleAction = "--console";

        static void Main(string[] args)
        {
            // ShowUsageAndExit ends the process, so args[0] below is never read from an empty
            // array.
            if (args.Length == 0)
                ShowUsageAndExit();
            string action = args[0].ToLower().Trim();
            // Drop the action so each handler sees only its own arguments, e.g. "--install cfg.xml
            // a" leaves ["cfg.xml", "a"].
            args = args.Skip(1).ToArray();
            if (action == InstallAction)
            {
                Install(args);
            }

            else if (action == UninstallAction)
            {
                Uninstall(args);

            }
            else if (action == RunServiceAction)
            {
                // Blocks until the service stops; AdminService keeps these args for its OnStart.
                ServiceBase.Run(new AdminService(args));
            }
            else if (action == RunConsoleAction)
            {
                RunConsole(args);
            }
            else
            {
                ShowUsageAndExit("unrecognized action -> " + action);
            }

           
        }

        /// <summary>
        /// Starts the server, then waits on console input; any line other than "exit", in any
        /// letter case, only prints a reminder before the server is stopped.
        /// </summary>
        private static void RunConsole(string[] args)
        {
            AdminServer.Start(args);
            Console.WriteLine("Running interactive mode, type 'exit' to exit.");
            while(true)
            {
                string input = Console.ReadLine();
                if (string.Equals(input, "exit", StringComparison.InvariantCultureIgnoreCase))
                    break;
                Console.WriteLine("error. type exit to stop server");
            }
            AdminServer.Instance.Stop();
        }

        /// <summary>
        /// Accepts zero or one argument; a single one names the instance so ProjectInstaller
        /// derives the same service name that was used at install time. More than one ends with the
        /// usage text.
        /// </summary>
        private static void Uninstall(string[] args)
        {
            if (args.Length == 1)
            {
                ProjectInstaller.InstanceName = args[0];
                args = args.Skip(1).ToArray();
            }

            if(args.Length > 0) 
                ShowUsageAndExit("Too many arguments");

            // "/u" makes InstallHelper run the installers in this assembly in uninstall mode.
            string[] uninstallArgs = new string[] { "/u", Assembly.GetExecutingAssembly().Location };
            ManagedInstallerClass.InstallHelper(uninstallArgs);
        }

        /// <summary>
        /// Expects &lt;config&gt; [&lt;instance&gt;]: the config path is required, the instance
        /// optional, and anything further is rejected. The config path goes into
        /// ProjectInstaller.Args, which Install later appends after --service on the registered
        /// command line.
        /// </summary>
        private static void Install(string[] args)
        {
            if (!args.Any())
                ShowUsageAndExit("Missing config");

            string configPath = args[0];
            args = args.Skip(1).ToArray();

            if (args.Any())
            {
                ProjectInstaller.InstanceName = args[0];
                args = args.Skip(1).ToArray();
            }

            //Handle only 0 or 1 args
            if (args.Any())
                ShowUsageAndExit("Too many args");

            ProjectInstaller.Args = new string[] { configPath };
            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            string[] installArgs = new string[] { assemblyPath  };
            ManagedInstallerClass.InstallHelper(installArgs);
        }

        /// <summary>
        /// Prints usage only when a user is attached to a console, so a run under the service
        /// manager exits silently; the process ends in both cases.
        /// </summary>
        static void ShowUsageAndExit(string errorMessage = null)
        {
            if (Environment.UserInteractive)
            {
                if (errorMessage != null)
                {
                    Console.WriteLine("ERROR: " + errorMessage);
                    Console.WriteLine();
                }
                Console.WriteLine("usage: origodb.server <action> [args]");
                Console.WriteLine("ACTIONS");
                Console.WriteLine("--install <config> [<instance>]");
                Console.WriteLine("--uninstall [<instance>]   (install windows service)");
                Console.WriteLine("--service <config>         (run as a service)");
                Console.WriteLine("--console <config>         (run in a console window)");
                Console.WriteLine("<config> - path to xml configuration file, relative to service binary");
                Console.WriteLine("<instance> - named service instance");

                
            }
            Environment.Exit(0);
        }
        
    }
}
