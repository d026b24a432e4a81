/*
 * Consumes file paths from a shared BlockingCollection and uploads each one through FTP. Depending
 * on the settings for its process type, it then deletes the file, backs it up or moves it to the
 * retry folder. Run loops forever and blocks in Take until a path arrives, so it needs a thread of
 * its own. Each upload runs under a lock shared by every instance, so uploads from all uploaders
 * go one at a time, and IsActive and FileName show what is being worked on.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;

namespace File_Transfer_Manager.Uploader
{
    class FileUploader
    {
        private readonly BlockingCollection<string> _fileQueue;
        private Configuration.ProcessType _processType;
        /// <summary>
        /// Static, so uploads from every FileUploader instance are serialized.
        /// </summary>
        private static readonly object locker = new object();
        private readonly object activeLocker = new object();

        private bool _active;
        private bool _isRetry;

        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="queue">Reference to blocking queue holding a list of files to be uploaded</param>
        public FileUploader(ref BlockingCollection<string> queue, Configuration.ProcessType processType) {
            _fileQueue = queue;
            _processType = processType;
        }
        public void Run() {
            Dequeue();
        }
        protected void Dequeue()
        {
            // The loop has no exit condition, and errors inside UploadFile are caught there, so
            // one bad file does not end it.
            while (true)
            {
                string fileName = _fileQueue.Take();
                // IsActive stays true while the thread waits on the shared lock as well as during
                // the upload.
                IsActive = true;
                lock (locker)
                {
                    UploadFile(fileName);
                }
                IsActive = false;
            }
        }

        /// <summary>
        /// Last path passed to UploadFile; it is not cleared when the upload ends.
        /// </summary>
        public string FileName { get; set; }

        public bool IsActive {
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
        protected void UploadFile(string fileName)
        {
            FileName = fileName;
            try
            {
                // A path whose file is gone or stays unreadable is skipped without an error; its
                // name has already left the queue, so nothing retries it unless it is queued
                // again.
                bool hadErrors = false;

                // Check to see if file exist ( file could have been upload elsewhere }
                // Also see if the file can be opened. This will ensure the file is complete and
                // and we can in fact upload the file
                if (File.Exists(fileName) && CanRead(fileName))
                {
                    // Update file Create and LastWrite date to actual time it will be uploaded and downloaded
                    DateTime dt = DateTime.Now;
                    // Both times are set to the moment of upload before the file is sent.
                    File.SetCreationTime(fileName, dt);
                    File.SetLastWriteTime(fileName, dt);

                    // Upload File 
                    EventLogger.Information("Uploading " + fileName);
                    // Upload, size check and rename run in that order; the first failing step logs
                    // its error, sets hadErrors and skips the later steps.
                    if (FTP.UploadFile(fileName, Configuration.Instance.Setting(_processType)))
                    {
                        EventLogger.Information("Checking filesize " + fileName);
                        // verify the file size
                        if (FTP.CheckUploadedLength(fileName, Configuration.Instance.Setting(_processType)))
                        {
                            // Rename File on SFTP so that it can be downloaded
                            EventLogger.Information("Renaming " + fileName);
                            if (!FTP.RenameFile(fileName, Configuration.Instance.Setting(_processType)))
                            {
                                EventLogger.ReportError(new Exception("Failed to rename " + fileName));
                                hadErrors = true;
                            }
                        }
                        else
                        {
                            EventLogger.ReportError(new Exception("File size verification failed " + fileName));
                            hadErrors = true;
                        }
                    }
                    else
                    {
                        EventLogger.ReportError(new Exception("Failed to upload " + fileName));
                        hadErrors = true;
                    }
                    if (!hadErrors)
                    {
                        // File was successfully uploaded, backup or delete file
                        try
                        {
                            // The file is deleted rather than backed up when backup is off, or
                            // when only data files are kept and its extension is in
                            // Configuration.ImageExtensions.
                            if (!Configuration.Instance.Setting(_processType).BackupEnabled || (Configuration.Instance.Setting(_processType).BackupDataFilesOnly && IsImage(fileName)) )
                            {
                                EventLogger.Information("Deleting " + fileName);
                                File.Delete(fileName);
                            }
                            else
                            {
                                string backupDir = Configuration.Instance.Setting(_processType).BackupDirectory;
                                if (!backupDir.EndsWith(@"\"))
                                    backupDir += @"\";
                                // The time folder is computed per file, so 14:05:09 gives 140509,
                                // and files uploaded in different seconds land in different
                                // folders under year\month\day.
                                backupDir = String.Format("{0}{1:D4}\\{2:D2}\\{3:D2}\\{4}\\", backupDir, DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.ToString("HHmmss"));

                                if (!Directory.Exists(backupDir))
                                    Directory.CreateDirectory(backupDir);

                                EventLogger.Information("Moving " + fileName + " -> " + backupDir + Path.GetFileName(fileName));
                                // Copying with overwrite and then deleting replaces a same-named
                                // backup instead of failing.
                                File.Copy(fileName, backupDir + Path.GetFileName(fileName), true);
                                File.Delete(fileName);
                            }
                        }
                        catch (Exception ex)
                        {
                            EventLogger.ReportError(ex);
                        }
                    }
                    else
                    {
                        // File has not been successfully uplpoaded, move to retry directory
                        try
                        {
                            // A failed file is copied with overwrite into RetryDirectory, with a
                            // trailing backslash added if it is missing, and then removed from its
                            // source.
                            string retryDir = Configuration.Instance.Setting(_processType).RetryDirectory;
                            if (!retryDir.EndsWith(@"\"))
                                retryDir += @"\";

                            if (!Directory.Exists(retryDir))
                                Directory.CreateDirectory(retryDir);

                            EventLogger.Information("Moving " + fileName + " -> " + retryDir + Path.GetFileName(fileName));
                                File.Copy(fileName, retryDir + Path.GetFileName(fileName), true);
                            File.Delete(fileName);
                        }
                        catch (Exception ex)
                        {
                            EventLogger.ReportError(ex);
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

            }
        }

        /// <summary>
        /// Lower-cases the extension, dot included, before the lookup; a name with no extension is
        /// never an image.
        /// </summary>
        private bool IsImage(string fileName) {
            string ext = Path.GetExtension(fileName).ToLower();
            return !String.IsNullOrEmpty(ext) && Configuration.ImageExtensions.Contains(ext);
        }

        /// <summary>
        /// Tests FileAccess
        /// </summary>
        /// <param name="fileName">Filename to Test</param>
        /// <returns>TRUE if the file can be accessed</returns>
        public bool CanRead(string fileName, int attempt = 1) {
            bool status = true;
            FileStream stream = null;
            try {
                // Opening the file for reading is the test itself, and finally closes the stream
                // at once.
                stream = File.OpenRead(fileName);
            } catch (IOException ex) {
                
                    if (!_isRetry) EventLogger.Information(String.Format("FileImporter:CanRead - File:{0} ReadAttempts:{1}", Path.GetFileName(fileName), attempt));

                status = false; // default to inaccessable
                // An IOException, such as a lock held by the writer, is retried after 30 seconds
                // until attempt reaches FileReadAttempts; with a setting of 3 the caller can block
                // for a minute while holding the shared upload lock.
                if (attempt < Configuration.Instance.FileReadAttempts) {
                    if (stream != null) {
                        stream.Close();
                        stream = null;
                    }
                    Thread.Sleep(30000);
                    status = CanRead(fileName, attempt + 1);
                } else {
                    if (!_isRetry) EventLogger.ReportError(ex);
                }
            } catch (Exception ex) {
                    // Any other exception, such as denied access, returns false without a retry.
                    if (!_isRetry) EventLogger.ReportError(ex);

                status = false;
            } finally {
                if (stream != null)
                    stream.Close();
            }
            return status;
        }
    }
}
