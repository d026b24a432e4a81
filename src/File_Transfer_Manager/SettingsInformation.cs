/*
 * Holds one process type's FTP connection details, its local input, backup and retry directories,
 * its polling interval and its on/off switches.
 */
namespace File_Transfer_Manager
{
    public class SettingsInformation
    {
        /// <summary>
        /// Defaults are port 21, interval 60000, binary and passive transfer on, process and backup
        /// enabled, and backing up all files rather than data files only.
        /// </summary>
        public SettingsInformation()
        {
            _port = 21; _interval = 60000;
            BinaryTransfer = true; PassiveConnection = true;
            IsEnabled = true;
            BackupEnabled = true;

            BackupDataFilesOnly = false;
        }

        public string HostName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string FTPLocation { get; set; }
        public bool PassiveConnection { get; set; }
        public bool BinaryTransfer { get; set; }
        public string InputDirectory { get; set; }
        public string BackupDirectory { get; set; }
        public string RetryDirectory { get; set; }

        /// <summary>
        /// Interval is unsigned; ServiceFactory casts it to int.
        /// </summary>
        private ulong _interval;
        public ulong Interval
        {
            get
            {
                return _interval;
            }
            set
            {
                _interval = value;
            }
        }

        private int _port;
        public int Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
            }
        }

        public bool IsEnabled { get; set; }
        public bool BackupEnabled { get; set; }
        public bool BackupDataFilesOnly { get; set; }
    }
}
