/*
 * Polls a directory on a timer and hands the files it finds to a shared BlockingCollection. Each
 * pass moves every matching file into an Upload.001 sub-folder and adds the new path to the
 * collection unless it is already there. The timer starts disabled, so work begins only through
 * EnableTimer or Run, and each pass turns the timer off and back on so passes never overlap. Timer
 * callbacks run under a lock shared by all instances, and IsActive tells Run whether a callback is
 * in progress.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;

namespace File_Transfer_Manager.Listener
{
    public class UploadSniffer : IDisposable
    {
        protected readonly BlockingCollection<string> _fileList;

        /// <summary>
        /// Directories still to scan in the current pass; they are popped until the stack is empty,
        /// then refilled from DirectoryPath on the next pass.
        /// </summary>
        protected readonly Stack<string> _directories = new Stack<string>();
        protected string _uploadDirectory;

        private readonly System.Timers.Timer _timer;
        protected bool _recursive;
        /// <summary>
        /// Static, so the timer passes of every sniffer instance run one at a time.
        /// </summary>
        private static readonly object locker = new object();
        private readonly object activeLocker = new object();
        private bool _active;

        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="fileList">Reference to a list of files to contain the found items</param>
        /// <param name="directory">Directory to sniff</param>
        /// <param name="seconds">Number of seconds between checks</param>
        /// <param name="filePattern">Filename pattern to check</param>
        public UploadSniffer(ref BlockingCollection<string> fileList, string directory, int seconds, string filePattern)
        {
            _fileList = fileList;

            FilePattern = filePattern;
            DirectoryPath = directory;
            Seconds = seconds;

            // The interval is in milliseconds, so 30 seconds gives 30000, and the timer stays off
            // until EnableTimer is set.
            _timer = new System.Timers.Timer(Seconds * 1000)
                         {
                             Enabled = false
                         };
            _timer.Elapsed += OnElapsedTimeInternal;

            // With this false only the root is scanned, unless a subclass sets it.
            _recursive = false;

            // Creates Upload.001 under DirectoryPath during construction, so a directory that
            // cannot be reached makes the constructor throw.
            CreateUploadQueue();

        }

        /// <summary>
        /// Create an upload folder for the BatchFiles
        /// </summary>
        private void CreateUploadQueue()
        {
            string dir = Path.Combine(DirectoryPath, "Upload.001");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            _uploadDirectory = dir;
        }

        #region IDisposable Members

        public void Dispose() {
            Dispose(true);
        }

        public virtual void Dispose(bool dispose) {
            if (dispose) {
                // Dispose Managed Objects
                _timer.Dispose();
            }
        }
        #endregion // IDisposable Members

        #region Properties
        public bool EnableTimer
        {
            get { return _timer.Enabled; }
            set { _timer.Enabled = value; }
        }
        /// <summary>
        /// Stops the sniffer
        /// </summary>
        public void Stop()
        {
            EnableTimer = false;
        }

        /// <summary>
        /// Directory search path
        /// </summary>
        public string DirectoryPath { get; set; }

        /// <summary>
        /// Number of seconds to wait between reads
        /// </summary>
        public int Seconds { get; set; }

        /// <summary>
        /// Guarded by its own lock so that Run, on another thread, reads a current value.
        /// </summary>
        public bool IsActive
        {
            get
            {
                lock (activeLocker)
                {
                    return _active;
                }
            }
            private set
                {
                lock (activeLocker)
                {
                    _active = value;
                }
            }
        }

        #endregion // Properties

        private void OnElapsedTimeInternal(object source, ElapsedEventArgs e)
        {
            // Set before waiting on the shared lock, so a callback queued behind another instance
            // already counts as active.
            IsActive = true;
            lock (locker)
            {
                OnElapsedTime(source, e);
            }
            IsActive = false;
        }
        /// <summary>
        /// Runs a pass on the caller's thread without taking the shared lock, and is skipped only
        /// while a timer callback is under way.
        /// </summary>
        public virtual void Run()
        {
            if(!IsActive)
                CheckForFiles();
        }

        protected virtual void OnElapsedTime(object source, ElapsedEventArgs e)
        {
            CheckForFiles();
        }

        #region Support Methods
        private string FilePattern { get; set; }
        /// <summary>
        /// With no pattern every file in the directory is returned; otherwise the pattern, such as
        /// *.xml, filters it. Only the directory's own files are listed, not those in sub-folders.
        /// </summary>
        protected IEnumerable<string> GetFiles(string directory)
        {
            if (String.IsNullOrEmpty(FilePattern))
                return Directory.EnumerateFiles(directory);
            else
                return Directory.EnumerateFiles(directory, FilePattern);
        }
        protected virtual void Enqueue(string fileName)
        {
            // Checks a snapshot of the queue, so a path still waiting is not added twice; a path a
            // consumer has already taken can be added again.
            if (!_fileList.ToList().Contains(fileName))
            {
                EventLogger.Information("Adding " + fileName);
                _fileList.Add(fileName);
            }
        }
        protected virtual void CheckForFiles()
        {
            EnableTimer = false;
            try
            {
                // Prepare for new directory loop
                // Process files in random sub-directories

                if (_directories.Count == 0)
                {
                    // Push root to directory stack
                    _directories.Push(DirectoryPath);
                    // Recursively get sub-directories and their contents
                    if (_recursive)
                    {
                        // Only the root's immediate sub-directories are added, and names ending in
                        // .001, such as the upload folder, are skipped.
                        IEnumerable<string> dirs = Directory.EnumerateDirectories(DirectoryPath);
                        // Order by oldest first
                        dirs.OrderBy(d => d);
                        foreach (string dir in dirs)
                            // dont process upload directories
                            if (!dir.EndsWith(".001"))
                                _directories.Push(dir);
                    }
                }

                while (_directories.Count > 0)
                {
                    string dir = _directories.Pop();
                    IEnumerable<string> files = GetFiles(dir);

                    // Copy all files to the Source Directories Upload Directory
                    if (files.Count() > 0)
                    {
                        foreach (string fileName in files)
                        {
                            try
                            {
                                // Move 
                                string newFileName = Path.Combine(_uploadDirectory, Path.GetFileName(fileName));
                                // File.Move throws if the upload folder already holds that name;
                                // the error is logged and the file stays in place to be tried on a
                                // later pass.
                                File.Move(fileName, newFileName);

                                // Add files to queue
                                Enqueue(newFileName);
                            }
                            catch (Exception ex)
                            {
                                EventLogger.ReportError(ex);
                            }
                        }

                    }


                }
            }
            catch (Exception ex)
            {
                EventLogger.ReportError(ex);
            }
            finally
            {
                // Re-enabling restarts the interval, so the next pass begins Seconds after this
                // one ends.
                EnableTimer = true;
            }
        }

        #endregion // Support Methods
    }
}
