/*
 * Wraps a FileSystemWatcher and pushes the full path of every created or renamed file into a
 * shared BlockingCollection, skipping paths already waiting there. Watcher errors are passed on as
 * the WatcherError event, and Reinitialise replaces the watcher with a fresh one on the same path.
 * Events stay off until EnableRaisingEvents is set to true.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace File_Transfer_Manager.Watcher
{
    public class FileWatcher : IDisposable
    {
        private FileSystemWatcher _watcher;
        private readonly BlockingCollection<string> _fileQueue;

        #region Event Declarations
        public event EventHandler WatcherError;
        #endregion // Event Declarations

        #region CTOR
        public FileWatcher(ref BlockingCollection<string> queue, string path, bool includeSubdirectories, string fileFilter)
        {
            _fileQueue = queue;
            // FileFilter is set before InitialiseWatcher, which reads it, and the watcher is
            // created before Path and IncludeSubdirectories are set, because both forward to it.
            FileFilter = fileFilter;
            InitialiseWatcher();
            Path = path;
            IncludeSubdirectories = includeSubdirectories;
        }
        public void InitialiseWatcher()
        {
            // A null filter leaves the watcher's default, which matches every file.
            _watcher = new FileSystemWatcher();

            // Sets watcher filter to selected filter
            if (FileFilter != null)
                _watcher.Filter = FileFilter;

            // Subscribe to watcher events
            _watcher.Created += OnFileCreated;
            // For a rename, the new full path is queued.
            _watcher.Renamed += OnFileRenamed;

            _watcher.Error += OnWatcherError;

        }

        private string FileFilter { get; set; }
        #endregion // CTOR

        #region IDisposable Members

        public void Dispose() {
            Dispose(true);
        }

        public virtual void Dispose(bool dispose) {
            if (dispose) {
                _watcher.Dispose();
            }
        }
        #endregion // IDisposable Members

        #region OnWatcherError
        private void OnWatcherError(object sender, ErrorEventArgs e) {
            RaiseWatcherEvent();
        }
        #endregion // OnWatcherError

        #region RaiseWatcherEvent
        private void RaiseWatcherEvent() {
            if (WatcherError != null)
                WatcherError(this, new EventArgs());
        }
        #endregion // RaiseWatcherEvent

        #region Reinitialise
        /// <summary>
        /// Discards the watcher and builds a new one with the same filter, path, subdirectory
        /// setting and handlers; events are switched on even if they were off before.
        /// </summary>
        public void Reinitialise()
        {
            // Save For Later Use
            var path = _watcher.Path;
            var includeSubdirectories = _watcher.IncludeSubdirectories;

            // Cleanup
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();

            // Re-Create Instance
            InitialiseWatcher();
            _watcher.Path = path;
            _watcher.IncludeSubdirectories = includeSubdirectories;
            _watcher.EnableRaisingEvents = true;
        }
        #endregion // Reinitialise

        #region Properties
        public string Path {
            get { return _watcher.Path; }
            set { _watcher.Path = value; }
        }
        public bool IncludeSubdirectories {
            get { return _watcher.IncludeSubdirectories; }
            set { _watcher.IncludeSubdirectories = value; }
        }
        public bool EnableRaisingEvents {
            get { return _watcher.EnableRaisingEvents; }
            set { _watcher.EnableRaisingEvents = value; }
        }
        #endregion // Properties

        #region On...Change Event Handlers
        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            Enqueue(e.FullPath);
        }

        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            Enqueue(e.FullPath);
        }
        #endregion // On...Change Event Handlers

        #region Private Members
        private void Enqueue(string fileName)
        {
            // Checks a snapshot of the queue, so a path still waiting is not added twice; a path
            // already taken can be queued again by a later event.
            if (!_fileQueue.ToList().Contains(fileName))
            {
                EventLogger.Information("Adding " + fileName);
                _fileQueue.Add(fileName);
            }
        }
        #endregion // Private Members
    }
}
