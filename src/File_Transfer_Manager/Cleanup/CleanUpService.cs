/*
 * Deletes date-named backup folders that are older than a retention period, once per ServiceBase
 * timer tick. Each run gives CheckBackupFolder the backup directory of each process type whose
 * backup is enabled, together with the configured retention days. CheckBackupFolder turns each
 * subfolder's path below that root into a digit string and parses it as a timestamp. It deletes
 * the whole folder tree when that timestamp falls before the cutoff. Exceptions are logged rather
 * than thrown, so the timer keeps running.
 */
using System;
using System.IO;

using File_Transfer_Manager.Combined;

namespace File_Transfer_Manager.Cleanup
{
    public class CleanUpService : ServiceBase
    {
        public CleanUpService(int pollinterval)
            : base(pollinterval)
        {
        }

        protected override void DoServiceFunction()
        {
            // Exceptions inside CheckBackupFolder are logged there, so this catch only sees
            // failures while reading the configuration. Such a failure skips the remaining process
            // types for this run.
            try
            {
                //start checking the folders
                if (Configuration.Instance.Setting(Configuration.ProcessType.Statuses).BackupEnabled)
                    CheckBackupFolder(Configuration.Instance.Setting(Configuration.ProcessType.Statuses).BackupDirectory,
                        Configuration.Instance.CleanUpServiceSettings.RetentionPeriod);

                if (Configuration.Instance.Setting(Configuration.ProcessType.DimensionChecks).BackupEnabled)
                    CheckBackupFolder(Configuration.Instance.Setting(Configuration.ProcessType.DimensionChecks).BackupDirectory,
                        Configuration.Instance.CleanUpServiceSettings.RetentionPeriod);

                if (Configuration.Instance.Setting(Configuration.ProcessType.Pods).BackupEnabled)
                    CheckBackupFolder(Configuration.Instance.Setting(Configuration.ProcessType.Pods).BackupDirectory,
                        Configuration.Instance.CleanUpServiceSettings.RetentionPeriod);

                if (Configuration.Instance.Setting(Configuration.ProcessType.Signatures).BackupEnabled)
                    CheckBackupFolder(Configuration.Instance.Setting(Configuration.ProcessType.Signatures).BackupDirectory,
                        Configuration.Instance.CleanUpServiceSettings.RetentionPeriod);

                // The two hub types are used only when their setting is not null; the four types
                // above are used without that check.
                if (Configuration.Instance.Setting(Configuration.ProcessType.HubStatuses) != null &&
                    Configuration.Instance.Setting(Configuration.ProcessType.HubStatuses).BackupEnabled)
                    CheckBackupFolder(Configuration.Instance.Setting(Configuration.ProcessType.HubStatuses).BackupDirectory,
                        Configuration.Instance.CleanUpServiceSettings.RetentionPeriod);

                if (Configuration.Instance.Setting(Configuration.ProcessType.HubDimensionChecks) != null &&
                    Configuration.Instance.Setting(Configuration.ProcessType.HubDimensionChecks).BackupEnabled)
                    CheckBackupFolder(Configuration.Instance.Setting(Configuration.ProcessType.HubDimensionChecks).BackupDirectory,
                        Configuration.Instance.CleanUpServiceSettings.RetentionPeriod);
            }
            catch (Exception ex)
            {
                EventLogger.ReportError(ex);
            }
        }

        /// <summary>
        /// Check the Backup folder and remove folders
        /// </summary>
        /// <param name="folder">Backup folder to check.</param>
        /// <param name="retentionDays">Number of days to keep folders.</param>
        private void CheckBackupFolder(string folder, int retentionDays)
        {
            // Cutoff example: with RetentionPeriod 7, retentionDate is the current moment minus
            // seven days, and a folder is deleted only when its parsed time is strictly earlier. A
            // retention of 0 puts the cutoff at the current moment.
            try
            {
                //calculate the TTL
                var retentionDate = DateTime.Now.AddDays(retentionDays * -1);
                // A missing backup root is skipped without logging anything.
                if (Directory.Exists(folder))
                {
                    //get folders info
                    var backupDir = new DirectoryInfo(folder);

                    // GetDirectories with AllDirectories returns the whole tree as an array up
                    // front, so deleting a folder does not change the set being looped over.
                    foreach (var f in backupDir.GetDirectories("*", SearchOption.AllDirectories))
                    {
                        // Flattening example: a folder whose path below the root is year, month,
                        // day and HHmmss becomes a 14-digit string that matches yyyyMMddHHmmss,
                        // the layout the uploaders write backups into. The year, month and day
                        // levels flatten to 4, 6 and 8 digits, match neither format and are not
                        // deleted by this check.
                        var folderName = f.FullName.Substring(backupDir.FullName.Length).Replace(Path.DirectorySeparatorChar.ToString(), "");
                        var dirDate = new DateTime();
                        var dirFormat = new[] { "yyyyMMddHHmm", "yyyyMMddHHmmss" };

                        //check if folder matches the date format yyyyMMddHHmm or yyyyMMddHHmmss
                        if (DateTime.TryParseExact(folderName, dirFormat, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out dirDate))
                        {
                            //check if the directory date is less than retention date
                            if (dirDate < retentionDate)
                                f.Delete(true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed delete also lands here and ends the scan of this root; the remaining
                // folders are checked on the next run.
                EventLogger.ReportError(ex);
            }
        }

    }
}
