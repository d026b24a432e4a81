using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace File_Transfer_Tests
{
    /// <summary>The service's jobs, each through the built exe under mono-service beside the FTP stand-in.</summary>
    public class ServiceTests
    {
        private static string[] Names(string folder, string pattern = "*")
        {
            // Searches subfolders too, since backups are nested under date folders, and returns an
            // empty array for a folder the service has not made, such as Retry before any failure.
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
                // other.xml is not a Statuses file here, so two backups mean both status files are
                // done.
                harness.WaitFor(() => Names(harness.Local("Statuses", "Backup")).Length == 2, "the backups");
                harness.Stop();

                Assert.Equal(new[] { "status1.xml", "status2.xml" }, Names(harness.Ftp("Statuses")));
                Assert.Equal("<status>1</status>", File.ReadAllText(Path.Combine(harness.Ftp("Statuses"), "status1.xml")));
                var backup = harness.Local("Statuses", "Backup");
                foreach (var file in Directory.GetFiles(backup, "*", SearchOption.AllDirectories))
                {
                    // The +1 drops the separator after the Backup path, leaving a path like
                    // year/month/day/six-digit folder/file name.
                    var below = file.Substring(backup.Length + 1);
                    Assert.Matches(@"^\d{4}/\d{2}/\d{2}/\d{6}/status\d\.xml$", below);
                    // The date folders must be today's, in yyyy/MM/dd form.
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

                // Statuses is enabled with an empty HostName; Stop is still needed afterwards to
                // end the mono-service process.
                harness.Start(new[] { "Statuses" }, new Dictionary<string, string> { { "Statuses/HostName", "" } });
                harness.WaitForLog(ServiceHarness.ServiceName + " failed to start");
                harness.Stop();

                Assert.Contains("Status Hostname is missing from the setup.", harness.LogText);
                Assert.Empty(Names(harness.Ftp("Statuses")));
                // The service failed before moving anything, so the input file stays in place.
                Assert.True(File.Exists(Path.Combine(harness.Local("Statuses", "Input"), "status1.xml")));
            }
        }

        [Fact]
        public void DimensionChecksSendPhotosAndEdcFiles()
        {
            using (var harness = new ServiceHarness())
            {
                var input = harness.Local("Dimension Checks", "Input");
                File.WriteAllText(Path.Combine(input, "photo1.jpg"), "jpeg");
                File.WriteAllText(Path.Combine(input, "edc1.xml"), "<edc/>");
                File.WriteAllText(Path.Combine(input, "status1.xml"), "<status/>");

                harness.Start(new[] { "Dimension Checks" });
                // Two backups mean both the photo and the EDC file were sent; the status file in
                // this input is not one of this section's files.
                harness.WaitFor(() => Names(harness.Local("Dimension Checks", "Backup")).Length == 2, "the backups");
                harness.Stop();

                Assert.Equal(new[] { "edc1.xml", "photo1.jpg" }, Names(harness.Ftp("Dimension Checks")));
                Assert.Equal(new[] { "edc1.xml", "photo1.jpg" }, Names(harness.Local("Dimension Checks", "Backup")));
                Assert.True(File.Exists(Path.Combine(input, "status1.xml")));
            }
        }

        [Fact]
        public void EverySectionSendsToItsOwnFtpDirectory()
        {
            // Each uploading section with its file names; Pod Downloads downloads instead and has
            // no input files here. Every file's content is its section name.
            var files = new Dictionary<string, string[]>
            {
                { "Statuses", new[] { "status1.xml" } },
                { "Dimension Checks", new[] { "edc1.xml", "photo1.jpg" } },
                { "Pods", new[] { "pod1.pdf" } },
                { "Signatures", new[] { "sign1.png" } },
                { "Hub Statuses", new[] { "status2.xml" } },
                { "Hub Dimension Checks", new[] { "edc2.xml", "photo2.jpg" } },
            };
            using (var harness = new ServiceHarness())
            {
                foreach (var section in files)
                {
                    foreach (var name in section.Value)
                    {
                        File.WriteAllText(Path.Combine(harness.Local(section.Key, "Input"), name), section.Key);
                    }
                }

                // All seven sections are enabled, Pod Downloads with an empty server folder.
                harness.Start(ServiceHarness.Sections);
                // Waits until every section has exactly as many backups as it was given files.
                harness.WaitFor(() => files.All(f => Names(harness.Local(f.Key, "Backup")).Length == f.Value.Length), "the backups");
                harness.Stop();

                foreach (var section in files)
                {
                    // Exact equality shows no file reached another section's FTP Directory.
                    Assert.Equal(section.Value, Names(harness.Ftp(section.Key)));
                }
            }
        }

        [Fact]
        public void PodDownloadTakesFilesButLeavesUploadsInProgress()
        {
            using (var harness = new ServiceHarness())
            {
                var server = harness.Ftp("Pod Downloads");
                File.WriteAllText(Path.Combine(server, "pod1.pdf"), "pod one");
                // The .upf file stands for one still being uploaded to the server and must be left
                // there.
                File.WriteAllText(Path.Combine(server, "pod2.upf"), "pod two, still uploading");

                harness.Start(new[] { "Pod Downloads" });
                // The pdf leaving the server marks the download as done.
                harness.WaitFor(() => !File.Exists(Path.Combine(server, "pod1.pdf")), "the download");
                harness.Stop();

                Assert.Equal(new[] { "pod1.pdf" }, Names(harness.Local("Pod Downloads", "Input")));
                Assert.Equal("pod one", File.ReadAllText(Path.Combine(harness.Local("Pod Downloads", "Input"), "pod1.pdf")));
                Assert.Equal(new[] { "pod2.upf" }, Names(server));
            }
        }

        [Fact]
        public void FailedUploadGoesToRetryAndRetryUploadsIt()
        {
            using (var harness = new ServiceHarness())
            {
                File.WriteAllText(Path.Combine(harness.Local("Statuses", "Input"), "status1.xml"), "<status/>");
                var retried = Path.Combine(harness.Local("Statuses", "Retry"), "status1.xml");

                harness.Start(new[] { "Statuses" },
                    new Dictionary<string, string> { { "Statuses/Password", new File_Transfer_Manager.Crypto().EncryptString("wrong") } });
                harness.WaitForLog("Failed to upload ");
                // After the failure is logged, the file must turn up in the section's Retry
                // folder.
                harness.WaitFor(() => File.Exists(retried), "the retry folder");
                harness.Stop();
                Assert.Empty(Names(harness.Ftp("Statuses")));

                // Starting again with the default, correct password; the file sitting in Retry is
                // then uploaded and removed from there.
                harness.Start(new[] { "Statuses" });
                harness.WaitFor(() => Names(harness.Ftp("Statuses")).Contains("status1.xml"), "the retried upload");
                harness.Stop();
                Assert.False(File.Exists(retried));
            }
        }

        [Fact]
        public void BackupDisabledDeletesUploadedFiles()
        {
            using (var harness = new ServiceHarness())
            {
                File.WriteAllText(Path.Combine(harness.Local("Statuses", "Input"), "status1.xml"), "<status/>");

                // Backup Enabled is not among the harness defaults; this override adds it.
                harness.Start(new[] { "Statuses" }, new Dictionary<string, string> { { "Statuses/Backup Enabled", "False" } });
                harness.WaitForLog("Deleting ");
                harness.Stop();

                Assert.Equal(new[] { "status1.xml" }, Names(harness.Ftp("Statuses")));
                Assert.Empty(Names(harness.Local("Statuses", "Input"), "*.xml"));
                // With backup off the uploaded file is deleted rather than moved, leaving Backup
                // empty.
                Assert.Empty(Names(harness.Local("Statuses", "Backup")));
            }
        }

        [Fact]
        public void NothingEnabledAborts()
        {
            using (var harness = new ServiceHarness())
            {
                // No section is enabled; the test passes once the abort message is logged, and
                // WaitForLog throws after 40 seconds if it never is.
                harness.Start(new string[0]);
                harness.WaitForLog("There are no configurations currently setup - aborting");
                harness.Stop();
            }
        }

        [Fact]
        public void CleanupDeletesOldBackupsInBothLayouts()
        {
            using (var harness = new ServiceHarness())
            {
                var backup = harness.Local("Statuses", "Backup");
                // Nested layout of year/month/day/six-digit folder, from 2019 and so far past the
                // 30-day retention.
                var old = Path.Combine(backup, "2019", "01", "02", "030405");
                // Flat layout: twelve digits in one folder name, also from 2019.
                var oldFlat = Path.Combine(backup, "201901020304");
                // Today's nested folder is inside the retention period and must survive.
                var today = Path.Combine(backup, DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM"), DateTime.Now.ToString("dd"), "000000");
                // A name that parses as no date must also be kept.
                var notADate = Path.Combine(backup, "kept");
                foreach (var folder in new[] { old, oldFlat, today, notADate })
                {
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(Path.Combine(folder, "status1.xml"), "<status/>");
                }

                harness.Start(new[] { "Statuses" },
                    new Dictionary<string, string> { { "Cleanup/IsEnabled", "True" }, { "Cleanup/RetentionPeriod", "30" } });
                // Only the leaf folders are checked, so the test does not depend on whether empty
                // parent folders are removed.
                harness.WaitFor(() => !Directory.Exists(old) && !Directory.Exists(oldFlat), "the old backups to go");
                harness.Stop();

                Assert.True(Directory.Exists(today));
                Assert.True(Directory.Exists(notADate));
            }
        }
    }
}
