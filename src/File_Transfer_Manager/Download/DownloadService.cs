/*
 * Runs one pod-download pass. It reads the PodDownload settings, lists the remote files through
 * FTP and drops any whose extension is .upf in any letter case. It then downloads the rest one by
 * one and calls FTP.DeleteFile only after a download succeeds, so a file that fails stays for a
 * later pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using File_Transfer_Manager.Combined;

namespace File_Transfer_Manager.Download
{
    public class DownloadService : ServiceBase
    {
        private Configuration.ProcessType _processType;
        public DownloadService(int timerInterval) : base(timerInterval) {
            _processType = Configuration.ProcessType.PodDownload;
        }
        
        protected override void DoServiceFunction() {
            DownloadFiles();
        }
        private void DownloadFiles() {
            try {
                SettingsInformation settings = Configuration.Instance.Setting(_processType);
                List<string> filelist = FTP.GetFileList(settings);

                List<string> fileFilter = new List<string>();
                // Path.GetExtension returns an empty string, not null, for a name with no dot, so
                // such files pass the filter; for example "report.UPF" is dropped and "report" is
                // kept.
                fileFilter.AddRange(
                    from filename in filelist
                    let extension = Path.GetExtension(filename)
                    where extension != null && extension.ToLower() != ".upf"
                    select filename);

                if (!fileFilter.Any())
                    return;

                foreach (string filename in fileFilter) {
                    if (!FTP.DownloadFile(settings, filename)) {
                        EventLogger.ReportError(new Exception("Pod Download : Error downloading - " + filename));
                    } else {
                        FTP.DeleteFile(filename, settings);
                    }
                }
            } catch (Exception ex) {
                // Any exception, such as a failed listing, ends the whole pass, and files not yet
                // reached wait for the next call.
                EventLogger.ReportError(new Exception("Pod Download : " + ex.Message));
            }
        }
    }
}
