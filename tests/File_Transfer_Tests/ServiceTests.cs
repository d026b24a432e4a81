using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace File_Transfer_Tests
{
    /// <summary>The service's jobs, each through the built exe under mono-service beside the FTP stand-in.</summary>
    public class ServiceTests
    {
        private static string[] Names(string folder, string pattern = "*")
        {
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, pattern, SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n).ToArray()
                : new string[0];
        }

        [Fact]
        public void StartUploadsStatusesBacksThemUpAndStops()
        {
            using (var harness = new ServiceHarness())
            {
                var input = harness.Local("Statuses", "Input");
                File.WriteAllText(Path.Combine(input, "status1.xml"), "<status>1</status>");
                File.WriteAllText(Path.Combine(input, "status2.xml"), "<status>2</status>");
                File.WriteAllText(Path.Combine(input, "other.xml"), "<other/>");

                harness.Start(new[] { "Statuses" });
                harness.WaitFor(() => Names(harness.Local("Statuses", "Backup")).Length == 2, "the backups");
                harness.Stop();

                Assert.Equal(new[] { "status1.xml", "status2.xml" }, Names(harness.Ftp("Statuses")));
                Assert.Equal("<status>1</status>", File.ReadAllText(Path.Combine(harness.Ftp("Statuses"), "status1.xml")));
                var backup = harness.Local("Statuses", "Backup");
                foreach (var file in Directory.GetFiles(backup, "*", SearchOption.AllDirectories))
                {
                    var below = file.Substring(backup.Length + 1);
                    Assert.Matches(@"^\d{4}/\d{2}/\d{2}/\d{6}/status\d\.xml$", below);
                    Assert.StartsWith(DateTime.Now.ToString("yyyy/MM/dd/"), below);
                }
                Assert.True(File.Exists(Path.Combine(input, "other.xml")));
                var log = harness.LogText;
                Assert.Contains(ServiceHarness.ServiceName + " service started", log);
                Assert.Contains(ServiceHarness.ServiceName + " service stopped", log);
            }
        }

        [Fact]
        public void EnabledSectionWithoutHostNameFailsToStart()
        {
            using (var harness = new ServiceHarness())
            {
                File.WriteAllText(Path.Combine(harness.Local("Statuses", "Input"), "status1.xml"), "<status/>");

                harness.Start(new[] { "Statuses" }, new Dictionary<string, string> { { "Statuses/HostName", "" } });
                harness.WaitForLog(ServiceHarness.ServiceName + " failed to start");
                harness.Stop();

                Assert.Contains("Status Hostname is missing from the setup.", harness.LogText);
                Assert.Empty(Names(harness.Ftp("Statuses")));
                Assert.True(File.Exists(Path.Combine(harness.Local("Statuses", "Input"), "status1.xml")));
            }
        }
    }
}
