using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using File_Transfer_Manager;
using Xunit;

// The FTP stand-in listens on port 21 only: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace File_Transfer_Tests
{
    /// <summary>
    /// Runs the built service under mono-service in a temporary folder, beside the FTP stand-in,
    /// with a settings.xml made for the test, and reads Mono's file-backed event log.
    /// </summary>
    public sealed class ServiceHarness : IDisposable
    {
        public const string ServiceName = "File Transfer Application Service";
        /// <summary>
        /// Section names as the settings use them; Ftp and Local drop their spaces for folder
        /// names.
        /// </summary>
        public static readonly string[] Sections =
            { "Statuses", "Dimension Checks", "Pods", "Signatures", "Hub Statuses", "Hub Dimension Checks", "Pod Downloads" };

        private readonly Process _ftpServer;
        private Process _service;

        public ServiceHarness()
        {
            Root = Path.Combine(Path.GetTempPath(), "fta-test-" + Guid.NewGuid().ToString("N"));
            foreach (var section in Sections)
            {
                Directory.CreateDirectory(Ftp(section));
                Directory.CreateDirectory(Local(section, "Input"));
                // No Retry folder is made here; ServiceTests' Names treats a missing folder as
                // empty.
                Directory.CreateDirectory(Local(section, "Backup"));
            }
            Directory.CreateDirectory(Path.Combine(Root, "service"));

            _ftpServer = StartProcess("/usr/bin/python3",
                string.Format("\"{0}\" \"{1}\" fta ftppass", Path.Combine(RepositoryRoot(), "stubs", "ftp_server.py"), Path.Combine(Root, "ftp")),
                null);
            WaitFor(FtpServerListens, "the FTP stand-in to listen on port 21");
        }

        public string Root { get; private set; }

        /// <summary>The FTP stand-in's folder for a section.</summary>
        public string Ftp(string section)
        {
            // For example, "Hub Dimension Checks" maps to Root/ftp/HubDimensionChecks, the same
            // name Start writes as that section's FTP Directory.
            return Path.Combine(Root, "ftp", section.Replace(" ", ""));
        }

        /// <summary>A section's local Input, Backup or Retry folder.</summary>
        public string Local(string section, string kind)
        {
            return Path.Combine(Root, section.Replace(" ", ""), kind);
        }

        public string LogText
        {
            get
            {
                // MONO_EVENTLOG_TYPE points the service's event log at Root/log, and its entries
                // are read from this subfolder; before the first entry the folder is absent and
                // the text is empty.
                var folder = Path.Combine(Root, "log", "File Transfer Application");
                if (!Directory.Exists(folder)) { return ""; }
                var text = new StringBuilder();
                foreach (var entry in Directory.GetFiles(folder, "*.log"))
                {
                    text.AppendLine(File.ReadAllText(entry));
                }
                return text.ToString();
            }
        }

        /// <summary>
        /// Writes settings.xml with every section, those named enabled, and starts the service.
        /// A value in overrides, keyed "Section/Key", takes the place of the default.
        /// </summary>
        public void Start(IEnumerable<string> enabled, IDictionary<string, string> overrides = null)
        {
            var serviceDirectory = Path.Combine(Root, "service");
            var built = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in new[] { "File_Transfer_Application_Service.exe", "File_Transfer_Manager.dll" })
            {
                // Overwriting lets a second Start on the same harness copy again.
                File.Copy(Path.Combine(built, file), Path.Combine(serviceDirectory, file), true);
            }

            var password = new Crypto().EncryptString("ftppass");
            var settings = new Dictionary<string, string>();
            foreach (var section in Sections)
            {
                settings[section + "/IsEnabled"] = enabled.Contains(section) ? "True" : "False";
                settings[section + "/HostName"] = "localhost";
                settings[section + "/Username"] = "fta";
                settings[section + "/Password"] = password;
                settings[section + "/FTP Directory"] = section.Replace(" ", "");
                settings[section + "/Input Directory"] = Local(section, "Input");
                settings[section + "/Backup Directory"] = Local(section, "Backup");
                settings[section + "/Retry Directory"] = Local(section, "Retry");
                settings[section + "/Polling Interval"] = "60";
            }
            // Cleanup gets only IsEnabled unless overrides add more, such as RetentionPeriod.
            settings["Cleanup/IsEnabled"] = "False";
            // Applied last, so an override can replace a default or add a key none of the defaults
            // has, such as "Statuses/Backup Enabled".
            foreach (var pair in overrides ?? new Dictionary<string, string>())
            {
                settings[pair.Key] = pair.Value;
            }

            var xml = new StringBuilder("<Settings>");
            foreach (var pair in settings)
            {
                // Example: "Dimension Checks/HostName" = "localhost" becomes
                // <Dimension_x0020_Checks><key>HostName</key><value>localhost</value></Dimension_x0020_Checks>,
                // since EncodeName turns the space into _x0020_; the value is XML-escaped, the key
                // text is not, and only the text between the first slash and any second one
                // becomes the key.
                var name = pair.Key.Split('/');
                xml.AppendFormat("<{0}><key>{1}</key><value>{2}</value></{0}>",
                    XmlConvert.EncodeName(name[0]), name[1], SecurityElement.Escape(pair.Value));
            }
            File.WriteAllText(Path.Combine(serviceDirectory, "settings.xml"), xml.Append("</Settings>").ToString());

            var exe = Path.Combine(serviceDirectory, "File_Transfer_Application_Service.exe");
            // --no-daemon keeps mono-service in the foreground so _service is the service process
            // itself, which Stop signals; -l puts the lock file in Root and -d runs it from the
            // service folder holding settings.xml.
            _service = StartProcess("mono-service",
                string.Format("--no-daemon \"-l:{0}\" \"-d:{1}\" \"{2}\"", Path.Combine(Root, "service.lock"), serviceDirectory, exe),
                Path.Combine(Root, "log"));
        }

        /// <summary>Ends the service with SIGTERM, as its OnStop, and waits for it to exit.</summary>
        public void Stop()
        {
            if (_service == null) { return; }
            // The kill command is waited on first so the signal has been sent before the 20-second
            // grace period starts; after that the process is killed outright.
            Process.Start("kill", "-TERM " + _service.Id).WaitForExit();
            if (!_service.WaitForExit(20000)) { _service.Kill(); }
            _service.WaitForExit();
            // Clearing it lets Start run again and makes a later Stop or Dispose do nothing.
            _service = null;
        }

        public void WaitForLog(string text)
        {
            WaitFor(() => LogText.Contains(text), "the event log to hold \"" + text + "\"");
        }

        public void WaitFor(Func<bool> condition, string what)
        {
            // Polls every 200 ms for up to 40 seconds; the condition is checked before the
            // deadline, so one already true returns at once, and a timeout carries the event log
            // to show what the service did.
            var until = DateTime.Now.AddSeconds(40);
            while (!condition())
            {
                if (DateTime.Now > until)
                {
                    throw new TimeoutException("Timed out waiting for " + what + ". Event log:" + Environment.NewLine + LogText);
                }
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            Stop();
            if (!_ftpServer.HasExited) { _ftpServer.Kill(); }
            _ftpServer.WaitForExit();
            // An IOException while deleting is swallowed, leaving whatever remains of the
            // temporary tree.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        private static Process StartProcess(string fileName, string arguments, string eventLogFolder)
        {
            var info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false };
            if (eventLogFolder != null)
            {
                // Only the service gets these: MONO_IOMAP makes Mono's file paths ignore case and
                // separator differences, and the event log goes to files under the given folder.
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLogFolder;
            }
            return Process.Start(info);
        }

        private static bool FtpServerListens()
        {
            try
            {
                using (new TcpClient("127.0.0.1", 21)) { return true; }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static string RepositoryRoot()
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test output folder to the first ancestor holding
            // stubs/ftp_server.py.
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "ftp_server.py")))
            {
                directory = directory.Parent;
            }
            return directory.FullName;
        }
    }
}
