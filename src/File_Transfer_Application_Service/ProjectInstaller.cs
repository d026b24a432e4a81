/*
 * Registers the service with Windows at install time and stops it before removal. The constructor
 * adds a LocalSystem process installer and an automatic-start service installer named from
 * Constants. It then looks for an event log installer to point at the shared log and source.
 * Before uninstall, a running or paused service is stopped and given up to fifteen seconds to
 * reach Stopped.
 */
using System.ServiceProcess;
using System.Configuration.Install;
using System.Collections;
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace File_Transfer_Application_WS
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            // The LocalSystem account needs no username or password, so installing does not ask
            // for credentials.
            ServiceProcessInstaller spInstaller = new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem };
            // DisplayName and ServiceName both come from Constants.ServiceName, which is the same
            // string OnBeforeUninstall uses to find the service.
            ServiceInstaller sInstaller = new ServiceInstaller
            {
                DisplayName = Constants.ServiceName,
                StartType = ServiceStartMode.Automatic,
                ServiceName = Constants.ServiceName,
                Description = "File Transfer Application Service",
            };

            Installers.Add(spInstaller);
            Installers.Add(sInstaller);

            try
            {
                // Only the first event log installer found is configured, and NoAction leaves the
                // log and its entries in place after uninstall.
                foreach (object i in Installers)
                {
                    EventLogInstaller elInstaller = i as EventLogInstaller;
                    if (elInstaller != null)
                    {

                        elInstaller.Source = Constants.EventSourceName;
                        elInstaller.Log = Constants.EventLogName;
                        elInstaller.UninstallAction = UninstallAction.NoAction;
                        break;
                    }
                }
            }
            catch
            {
                
            }
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);

            try
            {
            }
            catch (Exception ex)
            {   
            }
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);

            try
            {
                ServiceController sc = new ServiceController(Constants.ServiceName);
                // Only a running or paused service is stopped; a service in any other state is
                // left as it is.
                if (sc.Status == ServiceControllerStatus.Running | sc.Status == ServiceControllerStatus.Paused)
                {
                    sc.Stop();
                    // WaitForStatus throws if fifteen seconds pass without reaching Stopped, and
                    // the catch absorbs that so the uninstall continues.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 0, 15));
                    sc.Close();
                }
            }
            catch (Exception ex)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;
            serviceInstaller1.ServiceName = "Service1";
            Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller1 });
        }
    }
}
