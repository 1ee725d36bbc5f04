/*
 * Registers the collector as an automatically started service that runs as LocalService. After the
 * install commits, failure recovery is set to restart twice and then do nothing, and a stopped
 * service is started. Before uninstall, a running service is stopped. Each wait ends after 30
 * seconds with a timeout exception.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Siemens.Automation.Tracing.ETW.EventCollector.ServiceHost
{
    [RunInstaller(true)]
    public class EventCollectorServiceInstaller : Installer
    {
        private IContainer components;
        /// <summary>
        /// How long installation waits for the service to reach Running or Stopped; past it,
        /// WaitForStatus throws System.ServiceProcess.TimeoutException.
        /// </summary>
        private static readonly TimeSpan s_ServiceStatusTimeout = TimeSpan.FromSeconds(30);
        ServiceProcessInstaller EventCollectorServiceProcessInstaller;
        ServiceInstaller EventCollectorHostServiceInstaller;

        public EventCollectorServiceInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Recovery is set before the start. RecoveryHelper only logs its own failures, so the
        /// start still happens when setting recovery fails.
        /// </summary>
        private void EventCollectorServiceInstaller_Committed(object sender, InstallEventArgs e)
        {
            string serviceName = EventCollectorHostServiceInstaller.ServiceName;
            using (RecoveryHelper recoveryHelper = new RecoveryHelper(serviceName))
            {
                recoveryHelper.ChangeRecoveryOption(RecoverAction.Restart, RecoverAction.Restart, RecoverAction.None);
            }
            using (ServiceController serviceController = new ServiceController(serviceName))
            {
                // Only a Stopped service is started; a service in any other state is left as it
                // is.
                if (serviceController.Status == ServiceControllerStatus.Stopped)
                {
                    serviceController.Start();
                    // A service that fails to start never reports Running, so the wait has a timeout.
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, s_ServiceStatusTimeout);
                }
            }
        }

        /// <summary>
        /// Stops the service before its registration is removed and waits, at most
        /// s_ServiceStatusTimeout, until it is stopped.
        /// </summary>
        private void EventCollectorServiceInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            using (ServiceController serviceController = new ServiceController(EventCollectorHostServiceInstaller.ServiceName))
            {
                // A service that is paused, or in any pending state, is neither stopped nor waited
                // for.
                if (serviceController.Status == ServiceControllerStatus.Running)
                {
                    serviceController.Stop();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, s_ServiceStatusTimeout);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Runs only after InitializeComponent has set components, so both installers exist
            // here.
            if (disposing && components != null)
            {
                Committed -= EventCollectorServiceInstaller_Committed;
                BeforeUninstall -= EventCollectorServiceInstaller_BeforeUninstall;
                EventCollectorServiceProcessInstaller.Dispose();
                EventCollectorServiceProcessInstaller = null;
                EventCollectorHostServiceInstaller.Dispose();
                EventCollectorHostServiceInstaller = null;
                components.Dispose();
                components = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Username and Password stay null because LocalService is a built-in account. ServiceName
        /// must equal the name EventCollectorService sets for itself, since the commit and
        /// uninstall handlers look the service up by it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.EventCollectorServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.EventCollectorHostServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // EventCollectorServiceProcessInstaller
            // 
            this.EventCollectorServiceProcessInstaller.Account = ServiceAccount.LocalService;
            this.EventCollectorServiceProcessInstaller.Password = null;
            this.EventCollectorServiceProcessInstaller.Username = null;
            // 
            // EventCollectorServiceInstaller
            // 
            this.EventCollectorHostServiceInstaller.Description = "The " + Constants.ServiceName + " enables data collection about functional issues in Siemens components. If this service is stopped, diagnostics will no longer properly function.";
            this.EventCollectorHostServiceInstaller.DisplayName = Constants.ServiceName;
            this.EventCollectorHostServiceInstaller.ServiceName = Constants.ServiceName;
            this.EventCollectorHostServiceInstaller.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new Installer[] {this.EventCollectorServiceProcessInstaller, this.EventCollectorHostServiceInstaller});

            Committed += EventCollectorServiceInstaller_Committed;
            BeforeUninstall += EventCollectorServiceInstaller_BeforeUninstall;
        }
    }
}
