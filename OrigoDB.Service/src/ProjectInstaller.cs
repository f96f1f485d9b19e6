/*
 * Installer found by the installer helper through the RunInstaller attribute. Static fields set by
 * Program before installation choose the service name and display name for each instance and
 * supply the arguments written into the service's registered command line, so differently named
 * instances get separate service entries.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Text;

namespace OrigoDB.Service
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        private const string DefaultServiceName = "OrigoDb";
        
        //Args to be passed to the service
        public static string[] Args = new string[0];
        public static string InstanceName = "";

        /// <summary>
        /// Empty instance gives "OrigoDb"; instance "a" gives "OrigoDb.a".
        /// </summary>
        private static string GetServiceName()
        {
            if (string.IsNullOrEmpty(ProjectInstaller.InstanceName))
            {
                return ProjectInstaller.DefaultServiceName;
            }
            return "OrigoDb." + ProjectInstaller.InstanceName;
        }

        /// <summary>
        /// Instance "a" gives "OrigoDb Server (a)"; no instance leaves the plain name.
        /// </summary>
        private string GetDisplayName()
        {
            string displayName = "OrigoDb Server";
            if (!string.IsNullOrEmpty(InstanceName))
                displayName = displayName + " (" + InstanceName + ")";
            return displayName;
        }

        /// <summary>
        /// Replaces the designer's name and display name, so InstanceName must be set before this
        /// installer is constructed.
        /// </summary>
        public ProjectInstaller()
        {
            this.InitializeComponent();
            this.serviceInstaller1.ServiceName = GetServiceName();
            this.serviceInstaller1.DisplayName = GetDisplayName();
            serviceInstaller1.AfterInstall += serviceInstaller1_AfterInstall;
            serviceInstaller1.BeforeInstall += serviceInstaller1_BeforeInstall;
            
        }

        /// <summary>
        /// Tries to stop a service of the same name before installing; any failure, such as no such
        /// service existing, is swallowed so installation continues.
        /// </summary>
        private void serviceInstaller1_BeforeInstall(object sender, InstallEventArgs e)
        {
            
            try
            {
                using (var controller = new ServiceController(this.serviceInstaller1.ServiceName))
                    controller.Stop();
            }
            catch (Exception)
            {
            }
        }

        void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
        }
        
        /// <summary>
        /// Rewrites the assemblypath parameter that becomes the service's command line: quoted
        /// path, then --service, then Args with any argument containing a space quoted, e.g.
        /// C:\x\s.exe with Args ["my cfg.xml"] becomes "C:\x\s.exe" --service "my cfg.xml".
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            var sb = new StringBuilder(Context.Parameters["assemblypath"]);
            //if good citizen - wrap in quotes
            if (sb[0] != '"')
            {
                sb.Insert(0, '"');
                sb.Append('"');
            }
            sb.Append(" --service ");
            sb.Append(string.Join(" ", Args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)));
            Context.Parameters["assemblypath"] = sb.ToString();
            base.Install(stateSaver);
        }
    }
}
