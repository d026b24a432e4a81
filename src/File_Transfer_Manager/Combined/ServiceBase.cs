using System;
using System.Timers;

namespace File_Transfer_Manager.Combined
{
    public abstract class ServiceBase : IDisposable
    {
        //declare variables
        private Timer _timer;
        /// <summary>
        /// Static, so all services in the process, both uploaders included, run their work one at a
        /// time.
        /// </summary>
        private static readonly object locker = new object();

        public bool IsActive { get; private set; }

        //constructor
        public ServiceBase(int timerInterval)
        {
            //instantiate timeer
            _timer = new Timer(timerInterval * 1000) { Enabled = false };
            // The interval above is in seconds: 60 gives 60000 ms. A value of zero or less makes
            // Timer throw.
            _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
        }

        //abstract method called when running
        protected abstract void DoServiceFunction();

        /// <summary>
        /// Method called when the timer elapsed.
        /// </summary>
        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is paused during work so runs never overlap. The next interval counts from
            // the end of the work, and finally restarts the timer even after an error.
            try
            {
                //pause timer
                this._timer.Enabled = false;

                //set active
                IsActive = true;

                lock (locker)
                {
                    //call services method to do stuff
                    this.DoServiceFunction();
                }

                //set active
                IsActive = false;
            }
            catch (Exception ex)
            {
                EventLogger.ReportError(ex);
            }
            finally
            {
                //reset timer
                this._timer.Enabled = true;
            }
        }

        /// <summary>
        /// The first run happens synchronously on the caller's thread, before the timer starts.
        /// </summary>
        public void Run()
        {
            lock (locker)
            {
                //run the task when app starts
                this.DoServiceFunction();
            }
            
            //start the timer
            this._timer.Enabled = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public virtual void Dispose(bool dispose)
        {
            if (dispose)
            {
                _timer.Dispose();
            }
        }
    }
}
