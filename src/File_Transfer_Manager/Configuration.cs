/*
 * Reads settings.xml from the entry assembly's folder and turns each recognised section into
 * either the shared cleanup settings or one SettingsInformation per process type. Stored passwords
 * are decrypted with Crypto along the way. Loading runs inside the constructor, so the first read
 * of Configuration.Instance parses the file and runs the validation pass.
 * CheckConfigurationEntries then walks the loaded process settings and sets
 * RequiredEntitiesPresent, which ExportManager reads before starting any service. Any exception
 * during loading is logged through EventLogger rather than thrown, and whatever was loaded before
 * the failure stays in place.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace File_Transfer_Manager
{
    /// <summary>
    /// Cleanup options, kept apart from the per-process settings. A new instance is disabled with a
    /// retention period of 30, and those values stay unless the settings file has a cleanup section
    /// that overrides them.
    /// </summary>
    public class CleaningSettings
    {
        public CleaningSettings()
        {
            IsEnabled = false;
            RetentionPeriod = 30;
        }

        /// <summary>
        /// A value read from the file is never below 1, because values under 1 are replaced with
        /// 30. A non-numeric value makes int.Parse throw, which ends the whole load.
        /// </summary>
        public int RetentionPeriod { get; set; }

        public bool IsEnabled { get; set; }
    }
    public class Configuration
    {
        #region "-- Enums --"

        /// <summary>
        /// Keys for the sections of the settings file. None marks a table whose name matches no
        /// known section. Cleanup never gets an entry in _settings, because its rows go to the
        /// cleanup settings instead.
        /// </summary>
        public enum ProcessType
        {
            None = 0,
            DimensionChecks,
            Pods,
            Signatures,
            Statuses,
            HubDimensionChecks,
            HubStatuses,
            Cleanup,
            PodDownload
        }

        #endregion

        #region "-- Objects/Variables and Definitions --"
        private static Configuration _instance;
        /// <summary>
        /// Entries are lower case with a leading dot. List.Contains compares case-sensitively, so a
        /// lookup with ".JPG" finds nothing unless it is lower-cased first.
        /// </summary>
        public static List<string> ImageExtensions = new List<string>() { ".bmp", ".gif", ".jpg", ".png", ".psd", ".pspimage", ".thm", ".tif", ".tiff", ".yuv", ".ai", ".drw", ".eps", ".ps", ".svg", ".indd", ".pct", ".pdf", ".qxd", ".qxp", ".rels" };
        private string _settingsFile;
        /// <summary>
        /// Holds one entry per process type found in the file. Because Add is used, a repeated
        /// LoadConfiguration call on the same instance throws on the first key already present, and
        /// the catch logs it.
        /// </summary>
        private readonly Dictionary<ProcessType, SettingsInformation> _settings = new Dictionary<ProcessType, SettingsInformation>();
        private readonly CleaningSettings _cleanupSettings = new CleaningSettings();
        /// <summary>
        /// Fixed at 8 in the constructor; it is not read from the settings file.
        /// </summary>
        private readonly int _fileReadAttempts;
        #endregion

        #region "-- Initialisation --"

        /// <summary>
        /// Constructing Configuration reads and validates the file immediately. A load that throws
        /// leaves RequiredEntitiesPresent false on a new instance, because the validation step at
        /// the end of LoadConfiguration is skipped.
        /// </summary>
        public Configuration()
        {
            _fileReadAttempts = 8;
            LoadConfiguration();
        }

        public CleaningSettings CleanUpServiceSettings
        {
            get
            {
                return _cleanupSettings;
            }
        }

        public int FileReadAttempts
        {
            get { return _fileReadAttempts; }
        }

        /// <summary>
        /// Creates the shared instance on first access and returns that same object on later reads.
        /// </summary>
        public static Configuration Instance
        {
            get { return _instance ?? (_instance = new Configuration()); }
        }

        /// <summary>
        /// Pulls the configuration from the settings file into local objects.
        /// </summary>
        public void LoadConfiguration()
        {
            var cryptor = new Crypto();
            try
            {
                // The file must sit next to the entry executable, and the path is joined with a
                // backslash; an executable in C:\Svc gives C:\Svc\settings.xml.
                _settingsFile = string.Format("{0}\\settings.xml", Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
                // Throwing here sends control to the catch below, so a missing file is logged and
                // no settings are loaded.
                if (!File.Exists(_settingsFile)) { throw new Exception(string.Format("Settings file does not exist in the current directory. {0}", _settingsFile)); }

                var ds = new DataSet();
                // ReadXml infers the tables from the XML structure. Each section table is later
                // read by name and must carry "key" and "value" columns; a table without them
                // makes the row indexers throw, which aborts the rest of the load.
                ds.ReadXml(_settingsFile);

                foreach (DataTable dt in ds.Tables)
                {
                    var processType = ProcessType.None;

                    // Section names are matched case-insensitively, so "Hub Statuses" and "hub
                    // statuses" both map to HubStatuses. Any other name keeps None, and the table
                    // is skipped.
                    switch (dt.TableName.ToLower())
                    {
                        case "dimension checks":
                            processType = ProcessType.DimensionChecks;
                            break;
                        case "pods":
                            processType = ProcessType.Pods;
                            break;
                        case "signatures":
                            processType = ProcessType.Signatures;
                            break;
                        case "statuses":
                            processType = ProcessType.Statuses;
                            break;
                        case "hub dimension checks":
                            processType = ProcessType.HubDimensionChecks;
                            break;
                        case "hub statuses":
                            processType = ProcessType.HubStatuses;
                            break;
                        case "cleanup":
                            processType = ProcessType.Cleanup;
                            break;
                        case "pod downloads":
                            processType = ProcessType.PodDownload;
                            break;
                    }

                    if (processType != ProcessType.None)
                    {
                        // Cleanup rows update the shared cleanup settings in place instead of
                        // producing a dictionary entry, so a later row with the same key
                        // overwrites an earlier one.
                        if (processType == ProcessType.Cleanup)
                        {
                            foreach (DataRow dr in dt.Rows)
                            {
                                var key = dr["key"].ToString();
                                var value = dr["value"].ToString();

                                // Keys are compared in lower case, and unknown keys are ignored.
                                switch (key.ToLower())
                                {
                                    case "isenabled":
                                        {
                                            // Only the text "true", in any letter case, enables
                                            // cleanup; values such as "yes" or "1" leave it
                                            // disabled.
                                            _cleanupSettings.IsEnabled = value.ToUpper() == "TRUE";
                                            break;
                                        }
                                    case "retentionperiod":
                                        {
                                            // An empty value keeps the current period, which is 30
                                            // unless an earlier row changed it.
                                            if (!string.IsNullOrEmpty(value))
                                            {
                                                _cleanupSettings.RetentionPeriod = int.Parse(value);
                                                // Zero or negative periods fall back to 30; "0" and
                                                // "-7" become 30, while "14" stays 14.
                                                if (_cleanupSettings.RetentionPeriod < 1) { _cleanupSettings.RetentionPeriod = 30;  }
                                            }
                                            break;
                                        }
                                }
                            }
                        }
                        else
                        {
                            // A fresh object is built for each section from that section's
                            // key/value rows. Keys the file omits keep the values a new
                            // SettingsInformation starts with.
                            var setting = new SettingsInformation();
                            foreach (DataRow dr in dt.Rows)
                            {
                                var key = dr["key"].ToString();
                                var value = dr["value"].ToString();

                                switch (key.ToLower())
                                {
                                    case "hostname": setting.HostName = value; break;
                                    case "username": setting.Username = value; break;
                                    // An empty stored value decrypts to an empty string, which the
                                    // validation pass then reports as a missing password.
                                    case "password": setting.Password = cryptor.DecryptString(value); break;
                                    case "ftp directory": setting.FTPLocation = value; break;
                                    case "active":
                                        {
                                            // The flag is inverted. "true" selects an active
                                            // connection, so PassiveConnection is false; any other
                                            // text, including an empty value, selects passive.
                                            setting.PassiveConnection = value.ToUpper() != "TRUE";
                                            break;
                                        }
                                    case "input directory": setting.InputDirectory = value; break;
                                    case "backup directory": setting.BackupDirectory = value; break;
                                    case "retry directory": setting.RetryDirectory = value; break;
                                    case "polling interval":
                                        {
                                            // An empty interval keeps the current value. Otherwise
                                            // the value is parsed as an unsigned number and raised
                                            // to at least 60: "15" becomes 60 and "300" stays 300.
                                            // A negative or non-numeric value makes ulong.Parse
                                            // throw, which ends the whole load.
                                            if (string.IsNullOrEmpty(value)) { break; } 
                                            setting.Interval = ulong.Parse(value);
                                            if (setting.Interval < 60) { setting.Interval = 60; }
                                            break;
                                        }
                                    case "isenabled": setting.IsEnabled = value.ToUpper() == "TRUE"; break;
                                    case "backup enabled": setting.BackupEnabled = value.ToUpper() == "TRUE"; break;
                                    // The key name and the property differ: "ignore images" sets
                                    // BackupDataFilesOnly.
                                    case "ignore images": setting.BackupDataFilesOnly = value.ToUpper() == "TRUE"; break;
                                }
                            }

                            // The setting is stored only after every row of its section has been
                            // read.
                            _settings.Add(processType, setting);
                        }
                    }
                }

                // Reached only when every section loaded without an exception; otherwise
                // RequiredEntitiesPresent is not recomputed.
                CheckConfigurationEntries();
            }
            catch (Exception x)
            {
               // The exception is logged as an error entry and not rethrown, so the constructor
               // and Instance still return an object.
               EventLogger.ReportError(x);
            }
        }

        public bool HasSetting(ProcessType processType)
        {
            return _settings.ContainsKey(processType);
        }

        private bool IsEnabled(ProcessType processType)
        {
            return HasSetting(processType) && Setting(processType).IsEnabled;
        }

        /// <summary>
        /// Returns null for a process type with no section in the file, so callers need HasSetting
        /// or a null check first.
        /// </summary>
        public SettingsInformation Setting(ProcessType processType)
        {
            return !_settings.ContainsKey(processType) ? null : _settings[processType];
        }

        /// <summary>
        /// Set by CheckConfigurationEntries. It is false on a new instance until that check runs
        /// and finds nothing missing.
        /// </summary>
        public bool RequiredEntitiesPresent { get; set; }


        /// <summary>
        /// Checks every enabled process setting and logs one error entry per problem, so a single
        /// pass reports all gaps instead of stopping at the first. RequiredEntitiesPresent starts
        /// true, and any failed check sets it false.
        /// </summary>
        private void CheckConfigurationEntries()
        {
            RequiredEntitiesPresent = true;
            foreach (var setting in _settings)
            {
                var settingName = "";
                // Gives the human-readable prefix for the messages below. Cleanup needs no case,
                // because it never reaches _settings.
                switch (setting.Key)
                {
                    case ProcessType.DimensionChecks:
                        settingName = "Dimension Check";
                        break;
                    case ProcessType.Pods:
                        settingName = "POD";
                        break;
                    case ProcessType.Signatures:
                        settingName = "Signature";
                        break;
                    case ProcessType.Statuses:
                        settingName = "Status";
                        break;
                    case ProcessType.HubDimensionChecks:
                        settingName = "Hub Dimension Check";
                        break;
                    case ProcessType.HubStatuses:
                        settingName = "Hub Status";
                        break;
                    case ProcessType.PodDownload:
                        settingName = "POD Downloads";
                        break;
                }

                // Disabled settings are not checked, so an incomplete disabled section does not
                // clear RequiredEntitiesPresent.
                if (!setting.Value.IsEnabled) { continue; }
                if (string.IsNullOrEmpty(setting.Value.HostName))
                {
                    RequiredEntitiesPresent = false;
                    // Argument {2} leads the message. A Pods section with no host gives "POD
                    // Hostname is missing from the setup." followed by a new line and the guidance
                    // text.
                    EventLogger.Write(string.Format("{2} Hostname is missing from the setup.{0}{1}", Environment.NewLine, "Use the FTP Upload Manager to set the service properties", settingName));
                }
                if (string.IsNullOrEmpty(setting.Value.Username))
                {
                    RequiredEntitiesPresent = false;
                    EventLogger.Write(string.Format("{2} Username is missing from the setup.{0}{1}", Environment.NewLine, "Use the FTP Upload Manager to set the service properties", settingName));
                }
                if (string.IsNullOrEmpty(setting.Value.Password))
                {
                    RequiredEntitiesPresent = false;
                    EventLogger.Write(string.Format("{2} Password is missing from the setup.{0}{1}", Environment.NewLine, "Use the FTP Upload Manager to set the service properties", settingName));
                }
                // An empty path and a path that does not exist are reported as separate problems;
                // Directory.Exists is tried only on a non-empty path.
                if (string.IsNullOrEmpty(setting.Value.InputDirectory))
                {
                    RequiredEntitiesPresent = false;
                    EventLogger.Write(string.Format("{2} Input Directory is missing from the setup.{0}{1}", Environment.NewLine, "Use the FTP Upload Manager to set the service properties", settingName));
                }
                else if (!Directory.Exists(setting.Value.InputDirectory))
                {
                    RequiredEntitiesPresent = false;
                    EventLogger.Write(string.Format("{2} Input Directory does not exist.{0}{1}", Environment.NewLine, "Use the FTP Upload Manager to set the service properties", settingName));
                }

                // Don't validate for Backup Directories when downloading the POD.
                if (setting.Key == ProcessType.PodDownload) { continue; }

                // Every enabled process type except PodDownload also needs a backup directory that
                // exists, checked the same way as the input directory.
                if (string.IsNullOrEmpty(setting.Value.BackupDirectory))
                {
                    RequiredEntitiesPresent = false;
                    EventLogger.Write(string.Format("{2} Backup Directory is missing from the setup.{0}{1}", Environment.NewLine, "Use the FTP Upload Manager to set the service properties", settingName));
                }
                else if (!Directory.Exists(setting.Value.BackupDirectory))
                {
                    RequiredEntitiesPresent = false;
                    EventLogger.Write(string.Format("{2} Backup Directory does not exist.{0}{1}", Environment.NewLine, "Use the FTP Upload Manager to set the service properties", settingName));
                }
            }
        }

        #endregion
    }
}
