/*
 * Polls a directory for files matching the pattern and moves each one, together with the .jpg
 * files beside it, into the Upload.001 folder. It uploads them itself instead of queueing them for
 * another worker. CheckForFiles gathers the moved paths into xmlFiles and jpgFiles and then calls
 * UploadFiles, which sends every image first and sends the matched files only while nothing has
 * failed. Both lists persist between timer passes: UploadFiles prunes only the paths that have
 * left disk, so unreadable files stay listed and are tried again. The _uploading flag keeps
 * CheckForFiles from starting while an upload runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;

namespace File_Transfer_Manager.Listener
{
    class RENVARELSnifferOld : UploadSniffer
    {
        /// <summary>
        /// Upload-folder paths of matched files waiting to be sent; an entry is dropped only once
        /// its file no longer exists.
        /// </summary>
        private List<string> xmlFiles;
        /// <summary>
        /// Upload-folder paths of .jpg files moved from beside the matched files, kept free of
        /// duplicates so each image is sent once per pass.
        /// </summary>
        private List<string> jpgFiles;
        /// <summary>
        /// When true, CanRead writes no log entries about unreadable files.
        /// </summary>
        private readonly bool _isRetry;
        private Configuration.ProcessType _processType;

        /// <summary>
        /// Set for the whole of UploadFiles; CheckForFiles returns at once while it is true.
        /// </summary>
        private bool _uploading;

        public RENVARELSnifferOld(ref BlockingCollection<string> fileList, string directory, int seconds, string filePattern,bool isRetry, Configuration.ProcessType processtype)
            : base(ref fileList, directory, seconds, filePattern) {
                _isRetry = isRetry;
                _processType = processtype;
            xmlFiles = new List<string>();
            jpgFiles = new List<string>();
            _uploading = false;
                
        }

        protected override void CheckForFiles()
        {
            if (_uploading)
                return;

            // The timer is stopped for the pass and restarted in finally, so a long upload never
            // overlaps the next tick and the next interval counts from the end of this pass.
            EnableTimer = false;
            try
            {
                // Prepare for new directory loop
                // Files are now processed in random directories
                // EG  srceenname%date%BatchNumberPadcount(11)

                if (_directories.Count == 0)
                {
                    // Push root to directory stack
                    _directories.Push(DirectoryPath);
                    // Recursively get sub-directories and their contents
                    if (_recursive)
                    {
                        // Only the root's immediate sub-directories are added, and names ending in
                        // .001 are skipped so the upload folder is not rescanned; because this is
                        // a stack, the sub-directories are popped before the root.
                        IEnumerable<string> dirs = Directory.EnumerateDirectories(DirectoryPath);
                        // Order by oldest first
                        dirs.OrderBy(d => d);
                        foreach (string dir in dirs)
                            // dont process upload directories
                            if (!dir.EndsWith(".001"))
                                _directories.Push(dir);
                    }
                }

                // The stack is drained within this pass; it is refilled from the root only when a
                // pass starts with it empty.
                while (_directories.Count > 0)
                {
                    string dir = _directories.Pop();
                    IEnumerable<string> xmlF = GetFiles(dir);

                    // Copy all files to the Source Directories Upload Directory
                    if (xmlF.Count() > 0)
                    {

                        foreach (string fileNameXml in xmlF)
                        {
                            try
                            {
                                string newFileNameXml = Path.Combine(_uploadDirectory, Path.GetFileName(fileNameXml));
                                // A path already in xmlFiles is skipped, so a same-named file that
                                // arrives before the earlier one is uploaded stays in its source
                                // directory for a later pass.
                                if (!xmlFiles.Contains(newFileNameXml))
                                {
                                    // Move .xml file to .001 dir

                                    File.Move(fileNameXml, newFileNameXml);
                                    xmlFiles.Add(newFileNameXml);

                                    // The FileInfo is built from the old path, so Directory is the
                                    // source directory; with two matched files in one folder,
                                    // every .jpg moves with the first and the second finds none
                                    // left.
                                    FileInfo xmlFile = new FileInfo(fileNameXml);
                                    foreach (var jpg in xmlFile.Directory.GetFiles("*.jpg")) // assuming JPG
                                    {
                                        string newFileName = Path.Combine(_uploadDirectory, Path.GetFileName(jpg.FullName));
                                        // File.Move throws if the upload folder already holds that
                                        // name; the catch below logs it, and the remaining images
                                        // of this directory are left for a later pass.
                                        File.Move(jpg.FullName, newFileName);
                                        if (!jpgFiles.Contains(newFileName))
                                        {
                                            jpgFiles.Add(newFileName);
                                        }
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure affects only this file, and the loop continues with
                                // the next match.
                                EventLogger.ReportError(ex);
                            }
                        }
                    }
                }

                // Upload then save files to Target Directory
                if (xmlFiles.Count > 0) {
                    // Runs whenever any matched file is still listed, including ones left from an
                    // earlier pass, even if this pass found nothing new.
                    UploadFiles();
                }

            }
            catch (Exception ex)
            {
                EventLogger.ReportError(ex);
            }
            finally
            {
                EnableTimer = true;
            }
        }
        /// <summary>
        /// Uploads the listed files and then deletes, backs up or retries them as one batch. Each
        /// file goes through upload, size check and rename, and the first failing step marks the
        /// batch as failed. A single error sends every processed file to the retry folder,
        /// including images that were already uploaded.
        /// </summary>
        private void UploadFiles()
        {
            try
            {
                _uploading = true;
                bool hadErrors = false;

                #region Upload Files

                // **************** IMAGE FILES *******************
                string batchNbr = DateTime.Now.ToString("HHmmss");

                // Holds the files that reached the upload step or were skipped after an error;
                // only these are deleted, backed up or moved afterwards, so unreadable files stay
                // where they are.
                List<string> processedFiles = new List<string>();

                // One timestamp for the whole batch, written to every file's creation and
                // last-write times.
                DateTime dt = DateTime.Now;
                foreach (string jpgFile in jpgFiles)
                {

                    // CanRead may block for minutes, waiting 60 seconds between attempts; a file
                    // that fails here is not uploaded or processed and stays listed for the next
                    // pass.
                    if (File.Exists(jpgFile) && CanRead(jpgFile))
                    {
                        // Update file Create and LastWrite date to actual time it will be uploaded and downloaded
                        File.SetCreationTime(jpgFile, dt);
                        File.SetLastWriteTime(jpgFile, dt);

                        // Upload File 
                        EventLogger.Information("Uploading " + jpgFile);
                        // Upload, size check and rename run in that order. A failing step logs its
                        // own error and sets hadErrors, and the image still counts as processed.
                        if (FTP.UploadFile(jpgFile, Configuration.Instance.Setting(_processType)))
                        {
                            EventLogger.Information("Checking filesize " + jpgFile);
                            // verify the file size
                            if (FTP.CheckUploadedLength(jpgFile, Configuration.Instance.Setting(_processType)))
                            {
                                // Rename File on SFTP so that it can be downloaded
                                EventLogger.Information("Renaming " + jpgFile);
                                if (!FTP.RenameFile(jpgFile, Configuration.Instance.Setting(_processType)))
                                {
                                    EventLogger.ReportError(new Exception("Failed to rename " + jpgFile));
                                    hadErrors = true;
                                }
                            }
                            else
                            {
                                EventLogger.ReportError(new Exception("File size verification failed " + jpgFile));
                                hadErrors = true;
                            }
                        }
                        else
                        {
                            EventLogger.ReportError(new Exception("Failed to upload " + jpgFile));
                            hadErrors = true;
                        }

                        processedFiles.Add(jpgFile);
                    }
                }

                // **************** XML FILES *******************
                foreach (string xmlFile in xmlFiles)
                {
                    // Once any image or earlier matched file has failed, the remaining matched
                    // files are not uploaded but are still added to processedFiles, so they go to
                    // the retry folder with the rest.
                    if (!hadErrors)
                    {
                        if (File.Exists(xmlFile) && CanRead(xmlFile))
                        {
                            // Update file Create and LastWrite date to actual time it will be uploaded and downloaded
                            File.SetCreationTime(xmlFile, dt);
                            File.SetLastWriteTime(xmlFile, dt);

                            // Upload File 
                            EventLogger.Information("Uploading " + xmlFile);
                            if (FTP.UploadFile(xmlFile, Configuration.Instance.Setting(_processType)))
                            {
                                EventLogger.Information("Checking filesize " + xmlFile);
                                // verify the file size
                                if (FTP.CheckUploadedLength(xmlFile, Configuration.Instance.Setting(_processType)))
                                {
                                    // Rename File on SFTP so that it can be downloaded
                                    EventLogger.Information("Renaming " + xmlFile);
                                    if (!FTP.RenameFile(xmlFile, Configuration.Instance.Setting(_processType)))
                                    {
                                        EventLogger.ReportError(new Exception("Failed to rename " + xmlFile));
                                        hadErrors = true;
                                    }
                                }
                                else
                                {
                                    EventLogger.ReportError(new Exception("File size verification failed " + xmlFile));
                                    hadErrors = true;
                                }
                            }
                            else
                            {
                                EventLogger.ReportError(new Exception("Failed to upload " + xmlFile));
                                hadErrors = true;
                            }

                            processedFiles.Add(xmlFile);
                        }
                    }
                    else
                    {
                        processedFiles.Add(xmlFile);
                    }
                }
                #endregion // Upload Files
                #region Move Files

                if (processedFiles.Count > 0)
                {
                    // Files uploaded, backup or delete processed files
                    if (!hadErrors)
                    {
                        foreach (string file in processedFiles)
                        {
                            try
                            {
                                // A file is deleted instead of backed up when backup is off, or
                                // when only data files are backed up and its extension is in
                                // Configuration.ImageExtensions.
                                if (!Configuration.Instance.Setting(_processType).BackupEnabled ||
                                    (Configuration.Instance.Setting(_processType).BackupDataFilesOnly && IsImage(file)))
                                {
                                    EventLogger.Information("Deleting " + file);
                                    File.Delete(file);
                                }
                                else
                                {
                                    string backupDir = Configuration.Instance.Setting(_processType).BackupDirectory;
                                    if (!backupDir.EndsWith(@"\"))
                                        backupDir += @"\";
                                    // The backup path is BackupDirectory\year\month\day\batch,
                                    // with the year padded to four digits and the month and day to
                                    // two. The batch is the HHmmss time taken when the upload
                                    // began, so a start at 14:05:09 gives folder 140509 and the
                                    // whole batch shares it.
                                    backupDir = String.Format("{0}{1:D4}\\{2:D2}\\{3:D2}\\{4}\\",
                                            backupDir, DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, batchNbr);
                                    if (!Directory.Exists(backupDir))
                                        Directory.CreateDirectory(backupDir);

                                    EventLogger.Information("Moving " + file + " -> " + backupDir + Path.GetFileName(file));
                                    // Copying with overwrite and then deleting replaces a
                                    // same-named file already in the target, where File.Move would
                                    // throw.
                                    File.Copy(file, backupDir + Path.GetFileName(file), true);
                                    File.Delete(file);
                                }
                            }
                            catch (Exception ex)
                            {
                                EventLogger.ReportError(ex);
                            }
                        }
                    }
                    else
                    {
                        // Every processed file, including images that uploaded and renamed without
                        // error, is copied with overwrite into RetryDirectory and removed from the
                        // upload folder.
                        foreach (string file in processedFiles)
                        {
                            // File upload failed, move to retry directory
                            try
                            {
                                string retryDir = Configuration.Instance.Setting(_processType).RetryDirectory;
                                if (!retryDir.EndsWith(@"\"))
                                    retryDir += @"\";

                                if (!Directory.Exists(retryDir))
                                    Directory.CreateDirectory(retryDir);
                                EventLogger.Information("Deleting " + file);
                                File.Copy(file, retryDir + Path.GetFileName(file), true);
                                File.Delete(file);
                            }
                            catch (Exception ex)
                            {
                                EventLogger.ReportError(ex);
                            }
                        }
                    }
                }
                #endregion // Move Files

            }
            catch (Exception ex)
            {
                EventLogger.ReportError(ex);
            }
            finally
            {
                // Keep only the files still waiting in the upload directory
                xmlFiles.RemoveAll(f => !File.Exists(f));
                jpgFiles.RemoveAll(f => !File.Exists(f));
                // Cleared in finally, so an exception during the upload does not block every later
                // CheckForFiles.
                _uploading = false;
            }
        }

        /// <summary>
        /// Lower-cases the extension, dot included, and looks it up in
        /// Configuration.ImageExtensions; "A.JPG" checks ".jpg", and a name with no extension is
        /// never an image.
        /// </summary>
        private bool IsImage(string fileName)
        {
            string ext = Path.GetExtension(fileName).ToLower();
            return !String.IsNullOrEmpty(ext) && Configuration.ImageExtensions.Contains(ext);
        }

        /// <summary>
        /// Tests FileAccess
        /// </summary>
        /// <param name="fileName">Filename to Test</param>
        /// <returns>TRUE if the file can be accessed</returns>
        public bool CanRead(string fileName, int attempt = 1)
        {
            bool status = true;
            FileStream stream = null;

            try
            {
                // Opening the file for reading is the test itself, and finally closes the stream
                // at once, so a successful check holds no handle.
                stream = File.OpenRead(fileName);
            }
            catch (IOException ex)
            {
                if (!_isRetry) EventLogger.Information(String.Format("FileImporter:CanRead - File:{0} ReadAttempts:{1}", Path.GetFileName(fileName), attempt));
                status = false; // default to inaccessable
                // An IOException, such as a lock still held by the writer, is retried after 60
                // seconds until attempt reaches FileReadAttempts; with a setting of 3 the file is
                // opened up to three times and the caller waits up to two minutes.
                if (attempt < Configuration.Instance.FileReadAttempts)
                {
                    if (stream != null)
                    {
                        stream.Close();
                        stream = null;
                    }
                    System.Threading.Thread.Sleep(60000);
                    status = CanRead(fileName, attempt + 1);
                }
                else
                {
                    if (!_isRetry) EventLogger.ReportError(ex);
                }
            }
            catch (Exception ex)
            {
                // Any other exception, such as denied access, returns false without a retry.
                if (!_isRetry) EventLogger.ReportError(ex);
                status = false;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
            return status;
        }

    }
}
