using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace File_Transfer_Manager
{
    public class FTP
    {
        public static bool UploadFile(string file, SettingsInformation setting)
        {
            try
            {
                string requestPath = string.Format(@"ftp://{0}:{1}/{2}/{3}.upf",
                    setting.HostName, setting.Port, setting.FTPLocation, Path.GetFileNameWithoutExtension(file));

                // GetFileList returns an empty list when listing fails, so in that case no
                // deletion is attempted and the upload goes ahead.
                List<string> files = GetFileList(setting);
                string upfFilename = Path.GetFileName(requestPath);
                string dataFilename = Path.GetFileName(file);

                if (files.Contains(upfFilename) || files.Contains(dataFilename))
                {
                    if (files.Contains(upfFilename))
                    {
                        // A failed delete stops the method at once, so nothing is uploaded.
                        if (!DeleteFile(upfFilename, setting))
                        {
                            return false;
                        }
                    }

                    if (files.Contains(dataFilename))
                    {
                        if (!DeleteFile(dataFilename, setting))
                        {
                            return false;
                        }
                    }
                }

                FtpWebRequest ftprequest = (FtpWebRequest)WebRequest.Create(requestPath);
                ftprequest.Method = WebRequestMethods.Ftp.UploadFile;
                ftprequest.Credentials = new NetworkCredential(setting.Username, setting.Password);

                ftprequest.UsePassive = setting.PassiveConnection;
                ftprequest.UseBinary = true;
                ftprequest.KeepAlive = true;
                ftprequest.Proxy = null;         
                
                // -1 is Timeout.Infinite, so a stalled server blocks this call indefinitely.
                ftprequest.Timeout = -1;

                // The whole file is loaded into memory before the request stream is opened, so
                // memory use grows with file size.
                FileStream fs = File.OpenRead(file);
                byte[] buffer = new byte[fs.Length];
                fs.Read(buffer, 0, buffer.Length);
                fs.Close();

                // No response is read after the stream is closed; success is judged only by no
                // exception being thrown.
                Stream ftpstream = ftprequest.GetRequestStream();
                ftpstream.Write(buffer, 0, buffer.Length);
                ftpstream.Close();
            }
            catch (WebException webException)
            {
                EventLogger.ReportError(webException);
                return false;
            }
            catch (Exception ex)
            {
                EventLogger.ReportError(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes a bare remote file name, not a local path, and deletes it from the configured
        /// folder. An FTP error reply raises WebException from GetResponse, which lands in the
        /// catch and yields false.
        /// </summary>
        public static bool DeleteFile(string file, SettingsInformation setting)
        {
            bool result = true;

            try
            {
                FtpWebRequest ftprequest = (FtpWebRequest)WebRequest.Create(string.Format(@"ftp://{0}:{1}/{2}/{3}",
                    setting.HostName, setting.Port, setting.FTPLocation, file));

                ftprequest.Method = WebRequestMethods.Ftp.DeleteFile;
                ftprequest.Credentials = new NetworkCredential(setting.Username, setting.Password);

                ftprequest.UsePassive = setting.PassiveConnection;
                ftprequest.UseBinary = true;
                ftprequest.KeepAlive = true;
                ftprequest.Proxy = null;

                ftprequest.Timeout = -1;

                FtpWebResponse response = (FtpWebResponse)ftprequest.GetResponse();

                Console.WriteLine("Delete status: {0}", response.StatusDescription);

                response.Close();
            }
            catch (Exception ex)
            {
                EventLogger.ReportError(ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Compares the local file's size with the size of the remote .upf copy, accepting a
        /// difference of up to 50 bytes either way. For a 1000-byte local file, a remote 960 passes
        /// (range 950 to 1050), while 940 fails and is logged.
        /// </summary>
        public static bool CheckUploadedLength(string file, SettingsInformation setting)
        {
            bool result = true;

            try
            {
                FileInfo info = new FileInfo(file);

                FtpWebRequest ftprequest = (FtpWebRequest)WebRequest.Create(string.Format(@"ftp://{0}:{1}/{2}/{3}.upf", 
                    setting.HostName, setting.Port, setting.FTPLocation, Path.GetFileNameWithoutExtension(file)));
                
                if (ftprequest != null)
                {
                    ftprequest.Method = WebRequestMethods.Ftp.GetFileSize;

                    ftprequest.Credentials = new NetworkCredential(setting.Username, setting.Password);

                    ftprequest.UsePassive = setting.PassiveConnection;
                    ftprequest.UseBinary = true;
                    ftprequest.KeepAlive = true;
                    ftprequest.Proxy = null;

                    ftprequest.Timeout = -1;

                    FtpWebResponse response = (FtpWebResponse)ftprequest.GetResponse();
                    if (response != null)
                    {
                        // For a GetFileSize request, ContentLength carries the size reported by
                        // the server.
                        long filelength = response.ContentLength;
                        // plus/minus 50 to allow for different line ending characters
                        if (filelength < info.Length - 50 || filelength > info.Length + 50)
                        {
                            EventLogger.ReportError(new Exception(string.Format("file length not correct - file {0} -> upload {1}",info.Length, filelength)));
                            result = false;
                        }
                        else
                        {
                            result = true;
                        }

                        if (info.Length == filelength)
                        {
                            result = true;
                        }
                        response.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogger.ReportError(ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Renames the remote .upf upload back to the local file's extension in the same folder.
        /// For status1.xml the request targets status1.upf and RenameTo is status1.xml. Only
        /// CommandOK or FileActionOK count as success; other statuses or exceptions give false.
        /// </summary>
        public static bool RenameFile(string file, SettingsInformation setting)
        {
            bool result = true;
            string ext = Path.GetExtension(file);

            try
            {
                string path = string.Format(@"ftp://{0}:{1}/{2}/{3}.upf",
                    setting.HostName, setting.Port, setting.FTPLocation, Path.GetFileNameWithoutExtension(file));

                FtpWebRequest ftprequest = (FtpWebRequest)WebRequest.Create(path);

                if (ftprequest != null)
                {
                    ftprequest.Method = WebRequestMethods.Ftp.Rename;
                    ftprequest.RenameTo = Path.GetFileNameWithoutExtension(path) + ext;

                    ftprequest.Credentials = new NetworkCredential(setting.Username, setting.Password);

                    ftprequest.UsePassive = setting.PassiveConnection;
                    ftprequest.UseBinary = true;
                    // KeepAlive is false here, unlike the other requests, so the control
                    // connection is closed after the rename.
                    ftprequest.KeepAlive = false;
                    ftprequest.Proxy = null;

                    ftprequest.Timeout = -1;

                    FtpWebResponse response = (FtpWebResponse)ftprequest.GetResponse();
                    if (response != null)
                    {
                        if (response.StatusCode != FtpStatusCode.CommandOK &&
                            response.StatusCode != FtpStatusCode.FileActionOK)
                        {
                            result = false;
                        }
                        else
                        {
                            result = true;
                        }

                        response.Close();
                    }
                }

            }
            catch (Exception ex)
            {
                EventLogger.ReportError(ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Returns the names from a name-only directory listing of the configured folder, one per
        /// line as the server sends them. On any error the list is cleared and returned empty, so
        /// callers cannot tell a failed listing from an empty folder.
        /// </summary>
        public static List<string> GetFileList(SettingsInformation setting)
        {
            List<string> result = new List<string>();

            try
            {
                FtpWebRequest ftprequest = (FtpWebRequest)WebRequest.Create(string.Format(@"ftp://{0}:{1}/{2}/",
                    setting.HostName, setting.Port, setting.FTPLocation));

                ftprequest.Method = WebRequestMethods.Ftp.ListDirectory;

                ftprequest.Credentials = new NetworkCredential(setting.Username, setting.Password);

                ftprequest.UsePassive = setting.PassiveConnection;
                ftprequest.UseBinary = true;
                ftprequest.KeepAlive = true;
                ftprequest.Proxy = null;

                ftprequest.Timeout = -1;

                FtpWebResponse response = (FtpWebResponse)ftprequest.GetResponse();
                if (response != null)
                {
                    StreamReader reader = new StreamReader(response.GetResponseStream());

                    string filename = reader.ReadLine();
                    // Reading stops at end of stream or at the first blank line, so any names
                    // after a blank line are not returned.
                    while (!string.IsNullOrEmpty(filename))
                    {
                        result.Add(filename);
                        filename = reader.ReadLine();
                    }

                    reader.Close();
                    response.Close();
                }
            }
            catch (Exception e)
            {
                EventLogger.ReportError(e);
                result.Clear();
                return result;
            }

            return result;
        }

        /// <summary>
        /// Downloads one remote file into the settings' InputDirectory. It writes to a .upf temp
        /// file first and renames it to the real name only after the whole stream has been copied,
        /// so a partly written file never appears under its final name.
        /// </summary>
        public static bool DownloadFile(SettingsInformation setting, string filename)
        {
            bool result = true;

            string outputDirectory = setting.InputDirectory;
            // The paths below are built by plain concatenation, so the directory must end in a
            // backslash.
            if (!outputDirectory.EndsWith(@"\"))
            {
                outputDirectory += @"\";
            }            
            
            try
            {
                string requestPath = string.Format(@"ftp://{0}:{1}/{2}/{3}", setting.HostName, setting.Port, setting.FTPLocation, filename);
                string tempFilename = Path.GetFileNameWithoutExtension(filename) + ".upf";

                // Both the temp path and the final path must resolve inside the output directory.
                // A name such as ..\x.txt resolves above it and is rejected before any request is
                // made.
                if (!IsInsideDirectory(outputDirectory, outputDirectory + tempFilename) ||
                    !IsInsideDirectory(outputDirectory, outputDirectory + filename))
                {
                    EventLogger.ReportError(new Exception(string.Format("download file name not valid - {0}", filename)));
                    return false;
                }
                
                FtpWebRequest ftprequest = (FtpWebRequest)WebRequest.Create(requestPath);
                ftprequest.Method = WebRequestMethods.Ftp.DownloadFile;

                ftprequest.Credentials = new NetworkCredential(setting.Username, setting.Password);

                ftprequest.UsePassive = setting.PassiveConnection;
                ftprequest.UseBinary = true;
                ftprequest.KeepAlive = true;
                ftprequest.Proxy = null;

                ftprequest.Timeout = -1;

                FtpWebResponse response = (FtpWebResponse)ftprequest.GetResponse();
                if (response != null)
                {
                    Stream stream = response.GetResponseStream();
                    if (stream != null)
                    {
                        BinaryReader reader = new BinaryReader(stream);

                        string tempFilePath = outputDirectory + tempFilename;
                        string filePath;
                        // FileMode.Create overwrites any temp file left by an earlier attempt.
                        using (BinaryWriter writer = new BinaryWriter(File.Open(tempFilePath, FileMode.Create)))
                        {
                            byte[] buffer = new byte[1024];
                            int readCount;

                            while ((readCount = reader.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                writer.Write(buffer, 0, readCount);
                            }
                            writer.Flush();
                            writer.Close();
                        }

                        reader.Close();

                        filePath = outputDirectory + filename;
                        // File.Move throws if the final file already exists; the catch then
                        // returns false and the .upf temp file stays behind.
                        File.Move(tempFilePath, filePath);
                    }
                }
            }
            catch (WebException webException)
            {
                EventLogger.ReportError(webException);
                result = false;
            }
            catch (Exception ex)
            {
                EventLogger.ReportError(ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Normalises both paths and requires the full path to start with the base plus a separator
        /// and to be longer than it. With base C:\in, the path C:\in\a.txt passes. C:\inbox\a.txt
        /// fails because of the added separator, and C:\in\ itself fails the length test. The
        /// comparison ignores case.
        /// </summary>
        private static bool IsInsideDirectory(string directory, string path)
        {
            string basePath = Path.GetFullPath(directory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(path);
            return fullPath.Length > basePath.Length &&
                   fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
