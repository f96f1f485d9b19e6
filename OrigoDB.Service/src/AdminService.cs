/*
 * Hosts the admin server as a Windows service: the constructor keeps the arguments left after the
 * action flag, OnStart hands a copy of them to AdminServer.Start, and OnStop stops the running
 * instance.
 */
using System.Linq;
using System.ServiceProcess;
using OrigoDB.Enterprise.Web;

namespace OrigoDB.Service
{
    /// <summary>
    /// Windows service
    /// </summary>
    public partial class AdminService : ServiceBase
    {
        /// <summary>
        /// Set once by Program from the command line; OnStart uses these rather than the start
        /// parameters the service manager passes in.
        /// </summary>
        private string[] _args;
        
        public AdminService(string[] args)
        {
            _args = args;
            InitializeComponent();
        }
        
        protected override void OnStart(string[] args)
        {
            AdminServer.Start(_args.ToArray());
        }

        protected override void OnStop()
        {
            AdminServer.Instance.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "OrigoDb.Server";
        }
    }
}
