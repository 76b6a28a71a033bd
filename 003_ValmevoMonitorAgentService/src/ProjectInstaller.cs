/*
 * Registers the service with Windows at install time: RunInstaller makes the install tool use this
 * class, and its two child installers set the LocalSystem account and the service's name, texts
 * and start mode.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Valmevo.MonitorAgent.Core;

namespace Valmevo.MonitorAgent.Service
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller _processInstaller;
        private ServiceInstaller _serviceInstaller;

        public ProjectInstaller()
        {
            _processInstaller = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };

            // Delayed automatic start launches the service at boot, after the other automatic
            // services.
            _serviceInstaller = new ServiceInstaller
            {
                ServiceName = Constants.ServiceName,
                DisplayName = Constants.DisplayName,
                Description = Constants.Description,
                StartType = ServiceStartMode.Automatic,
                DelayedAutoStart = true
            };

            Installers.Add(_processInstaller);
            Installers.Add(_serviceInstaller);
        }
    }
}
