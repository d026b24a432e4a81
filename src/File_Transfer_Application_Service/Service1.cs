/*
 * Hosts the export work as a Windows service. Each start builds a new ExportManager, gives it the
 * shared event log names and runs it under the service name, and stop halts it.
 */
using System.ServiceProcess;
using File_Transfer_Manager;

namespace File_Transfer_Application_WS
{
    public class Service1 : ServiceBase
    {
        private File_Transfer_Manager.ExportManager _manager;
        private System.ComponentModel.IContainer components;

        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            _manager = new ExportManager { EventSourceName = Constants.EventSourceName, EventLogName = Constants.EventLogName };
            _manager.Run(Constants.ServiceName);
        }

        protected override void OnStop()
        {
            // _manager stays null until OnStart assigns it, so Stop is only called on a manager
            // that was created.
            if (_manager != null)
            {
                _manager.Stop();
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
            ServiceName = "Service1";
        }
    }
}
