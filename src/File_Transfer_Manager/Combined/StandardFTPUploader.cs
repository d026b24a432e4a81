/*
 * Moves files matching a configurable pattern from a poll directory into a per-process upload
 * folder, then sends every file in that folder by FTP, once per ServiceBase timer tick.
 * DoServiceFunction moves the matching files and calls UploadFiles. UploadFiles waits until each
 * file is readable, then uploads it, checks the uploaded length and renames it through FTP. A file
 * that passes all three steps is deleted or copied into a timestamped backup folder; a file that
 * fails any step is moved to the retry directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;

namespace File_Transfer_Manager.Combined
{
    public class StandardFTPUploader : ServiceBase
    {
        #region Variables

        /// <summary>
        /// Root scanned for new files; the upload folder is created directly beneath it.
        /// </summary>
        protected string _pollDirectory;
        /// <summary>
        /// Directories still to scan. DoServiceFunction seeds it with the poll directory when it is
        /// empty, and nothing in this class pushes another folder, so each pass scans only that
        /// directory.
        /// </summary>
        protected readonly Stack<string> _directories = new Stack<string>();
        private string _uploadDirectory;

        /// <summary>
        /// Filters only the scan of the poll directory; a null or empty value moves every file
        /// there. UploadFiles ignores it and sends whatever is in the upload folder.
        /// </summary>
        private string _filePattern;

        private Configuration.ProcessType _processType;
        private bool _isRetry;

        #endregion

        #region Construct / Destroy

        /// <summary>
        /// Constructor for the Standard File Transfer Uploader.
        /// </summary>
        /// <param name="directory">Directory to check for files to process.</param>
        /// <param name="seconds">Time in seconds to search for files to process.</param>
        /// <param name="filePattern">File pattern search parameter.</param>
        /// <param name="processType">Configuration Process Type to use.</param>
        public StandardFTPUploader(string directory, int seconds, string filePattern, Configuration.ProcessType processType)
            : base(seconds)
        {
            _processType = processType;
            _pollDirectory = directory;
            _filePattern = filePattern;

            // Creating the upload folder in the constructor lets Run's first DoServiceFunction
            // call copy into it straight away.
            CreateUploadQueue();
        }

        #endregion

        #region Private functions

        /// <summary>
        /// Create the Upload queue poll directory.
        /// </summary>
        private void CreateUploadQueue()
        {
            var dir = string.Empty;
            // Each known process type has its own upload folder name; any other type uses
            // Upload.001.
            switch (_processType)
            {
                case Configuration.ProcessType.DimensionChecks:
                    dir = "DC_Upload.001";
                    break;
                case Configuration.ProcessType.Pods:
                    dir = "PD_Upload.001";
                    break;
                case Configuration.ProcessType.Signatures:
                    dir = "SG_Upload.001";
                    break;
                case Configuration.ProcessType.Statuses:
                    dir = "ST_Upload.001";
                    break;
                case Configuration.ProcessType.HubDimensionChecks:
                    dir = "HDC_Upload.001";
                    break;
                case Configuration.ProcessType.HubStatuses:
                    dir = "HST_Upload.001";
                    break;
                default:
                    dir = "Upload.001";
                    break;
            }

            // The upload folder is inside the poll directory, but the top-level-only scan never
            // lists its contents, so queued files are not moved again.
            var uploadDirectory = Path.Combine(_pollDirectory, dir);
            if (!Directory.Exists(uploadDirectory)) Directory.CreateDirectory(uploadDirectory);

            _uploadDirectory = uploadDirectory;

        }

        /// <summary>
        /// Main service function.
        /// </summary>
        protected override void DoServiceFunction()
        {
            try
            {
                if (_directories.Count == 0) _directories.Push(_pollDirectory);

                while (_directories.Count > 0)
                {
                    // The returned sequence is lazy, so Count() and the foreach below each
                    // enumerate the directory separately.
                    var files = this.GetFiles(_directories.Pop());

                    if(files.Count() > 0)
                    {
                        foreach (var f in files)
                        {
                            try
                            {
                                // Same-named files already in the upload folder are overwritten by
                                // the copy.
                                var processPath = Path.Combine(_uploadDirectory, Path.GetFileName(f));

                                //move to upload directory
                                File.Copy(f, processPath, true);
                                // Copy then delete works as a move. If the copy fails, the source
                                // stays for the next run; if only the delete fails, the file is
                                // copied again next run.
                                File.Delete(f);
                            }
                            catch (Exception ex)
                            {
                                EventLogger.ReportError(ex);
                            }
                        }
                    }
                }

                //Upload
                UploadFiles();
            }
            catch (Exception ex)
            {
                EventLogger.ReportError(ex);
            }
        }

        /// <summary>
        /// Upload the files in the Upload.001 folder.
        /// </summary>
        private void UploadFiles()
        {
            try
            {
                // Computed once per call, so every file backed up in this call lands in the same
                // year, month, day and HHmmss folder. D4 and D2 zero-pad the numbers, e.g. day 3
                // becomes 03; CleanUpService later parses this layout as a 14-digit timestamp.
                var backupDir = String.Format("{0:D4}\\{1:D2}\\{2:D2}\\{3}\\", 
                    DateTime.Now.Year,
                    DateTime.Now.Month,
                    DateTime.Now.Day,
                    DateTime.Now.ToString("HHmmss"));

                var uploadInfo = new DirectoryInfo(_uploadDirectory);
                // "*.*" takes every file in the upload folder, including leftovers from earlier
                // calls that are not yet readable.
                foreach (FileInfo f in uploadInfo.GetFiles("*.*"))
                {
                    var file = f.FullName;

                    bool moveToRetryDirectory = false;

                    // A file that stays locked through all CanRead attempts is left in place and
                    // tried again on the next call.
                    if (File.Exists(file) && CanRead(file))
                    {
                        //modify the file timestamp
                        var date = DateTime.Now;

                        // This is outside any per-file try, so an exception here ends the loop
                        // through the outer catch and leaves the remaining files for the next
                        // call.
                        File.SetCreationTime(file, date);
                        File.SetLastWriteTime(file, date);

                        //upload file
                        EventLogger.Information("Uploading " + file);
                        // Upload, uploaded-length check and rename run in that order, each only
                        // after the previous one returned true; the first false marks the file for
                        // retry.
                        if (FTP.UploadFile(file, Configuration.Instance.Setting(_processType)))
                        {
                            EventLogger.Information("Checking filesize " + file);
                            if (FTP.CheckUploadedLength(file, Configuration.Instance.Setting(_processType)))
                            {
                                EventLogger.Information("Renaming " + file);
                                if (!FTP.RenameFile(file, Configuration.Instance.Setting(_processType)))
                                {
                                    EventLogger.ReportError(new Exception("Failed to rename " + file));
                                    moveToRetryDirectory = true;
                                }
                            }
                            else
                            {
                                EventLogger.ReportError(new Exception("File size verification failed " + file));
                                moveToRetryDirectory = true;
                            }
                        }
                        else
                        {
                            EventLogger.ReportError(new Exception("Failed to upload " + file));
                            moveToRetryDirectory = true;
                        }

                        if (!moveToRetryDirectory)
                        {
                            //move to backup directory
                            try
                            {
                                // BackupEnabled is read per file, so a configuration change
                                // applies from the next file on.
                                if (!Configuration.Instance.Setting(_processType).BackupEnabled)
                                {
                                    //delete
                                    EventLogger.Information("Deleting " + file);
                                    File.Delete(file);
                                }
                                else
                                {
                                    string backupDirectory = Configuration.Instance.Setting(_processType).BackupDirectory;

                                    // A missing trailing backslash is added before the dated
                                    // subpath and a further backslash are appended.
                                    if (!backupDirectory.EndsWith("\\")) backupDirectory += "\\";
                                    backupDirectory = String.Format("{0}{1}\\", backupDirectory, backupDir);
                                    if (!Directory.Exists(backupDirectory)) Directory.CreateDirectory(backupDirectory);

                                    EventLogger.Information("Moving " + file + " -> " + backupDirectory + Path.GetFileName(file));
                                    File.Copy(file, backupDirectory + Path.GetFileName(file), true);
                                    File.Delete(file);
                                }
                            }
                            catch (Exception ex)
                            {
                                EventLogger.ReportError(ex);
                            }
                        }
                        else
                        {
                            //move to retry upload folder
                            try
                            {
                                // Files moved to RetryDirectory leave the upload queue; nothing in
                                // this class reads that directory again.
                                string uploadRetryDirectory = Configuration.Instance.Setting(_processType).RetryDirectory;

                                if (!uploadRetryDirectory.EndsWith("\\")) uploadRetryDirectory += "\\";
                                if (!Directory.Exists(uploadRetryDirectory)) Directory.CreateDirectory(uploadRetryDirectory);

                                //move the file to the retry directory
                                EventLogger.Information("Moving " + file + " -> " + uploadRetryDirectory + Path.GetFileName(file));
                                // If this copy or delete fails, the error is logged and the file
                                // stays in the upload folder to be retried on a later call.
                                File.Copy(file, uploadRetryDirectory + Path.GetFileName(file), true);
                                File.Delete(file);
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
        }

        #endregion

        #region Utility methods

        /// <summary>
        /// Probes the file by opening it for reading. On IOException it sleeps 30 seconds and
        /// recurses; attempt 15 is the last, so at most 14 sleeps or about 7 minutes, all spent
        /// inside ServiceBase's shared static lock. Other exception types return false immediately.
        /// </summary>
        public bool CanRead(String fileName, int attempt = 1)
        {
            bool retVal = true;
            FileStream fs = null;

            try
            {
                fs = File.OpenRead(fileName);
            }
            catch (IOException ex)
            {
                if (!this._isRetry) EventLogger.Information(String.Format("FileImporter:CanRead - File:{0} ReadAttempts:{1}", Path.GetFileName(fileName), attempt));

                retVal = false;

                if (attempt < 15)
                {
                    if (fs != null)
                    {
                        fs.Close();
                        fs = null;
                    }

                    Thread.Sleep(30000); //sleep 30 seconds
                    // The deeper attempt's result replaces retVal, so a success on any later
                    // attempt returns true.
                    retVal = CanRead(fileName, attempt + 1);
                }
                else
                {
                    if (!this._isRetry) EventLogger.ReportError(ex);
                }
            }
            catch (Exception ex)
            {
                if (!this._isRetry) EventLogger.ReportError(ex);
                retVal = false;
            }
            finally
            {
                // Closing here releases the probe handle before the file's timestamps are changed
                // and it is uploaded.
                if (fs != null) fs.Close();
            }

            return retVal;
        }

        protected IEnumerable<string> GetFiles(string directory)
        {
            // Lists only the top level of the given directory, filtered by _filePattern when one
            // is set.
            if (String.IsNullOrEmpty(_filePattern))
                return Directory.EnumerateFiles(directory);
            else
                return Directory.EnumerateFiles(directory, _filePattern);
        }

        #endregion


    }
}
