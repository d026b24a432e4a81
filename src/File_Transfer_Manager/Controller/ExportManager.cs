/*
 * Starts each configured service on its own long-running task and keeps the tasks so Stop can
 * cancel the shared token and release them. Run guards against being entered twice and applies the
 * event log names. It starts services only when Configuration reports all required entries
 * present. If they are not, or if the factory returns no services, it logs an error and calls
 * Stop, which ends by calling Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using File_Transfer_Manager.Combined;

namespace File_Transfer_Manager
{
    public sealed class ExportManager : IDisposable
    {
        #region Declarations

        /// <summary>
        /// Holds the started tasks in push order. Nothing waits on them, so popping only drops the
        /// references.
        /// </summary>
        private readonly Stack<Task> _tasks = new Stack<Task>();
        private readonly List<ServiceBase> _services = new List<ServiceBase>();
        /// <summary>
        /// Created fresh on each Run that passes the configuration check; Stop cancels it when one
        /// exists.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSrc;
        private CancellationToken _cancellationToken;
        private bool _isDisposed ;
        #endregion

        #region Public Methods

        public void Dispose()
        {
            if (_isDisposed) { return; }
            while (_tasks.Count > 0)
            { _tasks.Pop(); }

            GC.SuppressFinalize(this);
            _isDisposed = true;
        }

        public string EventSourceName
        {
            get; set;
        }

        public string EventLogName
        {
            get; set;
        }

        private string ServiceName
        {
            get;
            set;
        }

        private void Setup()
        {
            // Raises the pool minimum to 10 worker and 10 I/O completion threads, so the pool can
            // grow to that many without its usual injection delay.
            ThreadPool.SetMinThreads(10, 10);

            if (!string.IsNullOrEmpty(EventSourceName))
            {
                EventLogger.EventSourceName = EventSourceName;
            }

            if (!string.IsNullOrEmpty(EventLogName))
            {
                EventLogger.EventLogName = EventLogName;
            }
        }

        private bool IsRunning { get; set; }

        public void Run(string serviceName)
        {
            #region Main Service Method

            // IsRunning is set before any other work, so a second Run call returns at once until
            // Stop clears the flag.
            if (IsRunning) { return; }
            IsRunning = true;
            // Runs before Setup, so it uses the event source and log names in effect before
            // EventSourceName and EventLogName are applied.
            EventLogger.CheckErrorLogSettings();
            ServiceName = serviceName;
            Setup();
            // The first access to Instance loads and validates settings.xml at this point.
            if (Configuration.Instance.RequiredEntitiesPresent)
            {
                _cancellationTokenSrc = new CancellationTokenSource();
                _cancellationToken = _cancellationTokenSrc.Token;
                _tasks.Clear();
                _services.AddRange(ServiceFactory.CreateServices());

                if (_services.Count == 0)
                {
                    EventLogger.ReportError(new Exception("There are no configurations currently setup - aborting"));
                    Stop();
                }
                else
                {
                    EventLogger.Information("EDI Service Starting Service Processes");

                    // LongRunning hints to the scheduler to give each service's Run its own thread
                    // instead of a pool thread.
                    foreach (var task in _services.Select(@base => Task.Factory.StartNew(@base.Run, TaskCreationOptions.LongRunning)))
                    {
                        _tasks.Push(task);
                    }
                }
                EventLogger.ReportServiceStarted(ServiceName);
            }
            else
            {
                EventLogger.ReportError(new Exception(string.Format("{0} failed to start", ServiceName)));
                Stop();
            }
            #endregion
        }



        public void Stop()
        {
            EventLogger.ReportServiceStopping(ServiceName);
            try
            {
                // The source is null when Run never reached the configured branch, as on a failed
                // start.
                if (_cancellationTokenSrc != null) { _cancellationTokenSrc.Cancel(); }
                while (_tasks.Count > 0)
                {
                    _tasks.Pop();
                }
                IsRunning = false;
                EventLogger.ReportServiceStopped(ServiceName);
                Dispose();
            }
            catch (Exception x)
            {
                // Errors raised while stopping are logged, not rethrown.
                EventLogger.ReportError(x, false);
            }

        }

        #endregion
    }
}
