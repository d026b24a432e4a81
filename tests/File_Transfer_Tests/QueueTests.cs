/*
 * Drives the library's queue parts directly in a fresh temporary folder: UploadSniffer and
 * FileWatcher put full paths of matching files on a BlockingCollection passed by ref, and
 * FileUploader takes them off it. SpinWait and Task.WhenAny time limits make a blocked call fail
 * its test instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using File_Transfer_Manager;
using File_Transfer_Manager.Listener;
using File_Transfer_Manager.Uploader;
using File_Transfer_Manager.Watcher;
using Xunit;

namespace File_Transfer_Tests
{
    /// <summary>The library's queue parts, used on their own by a caller.</summary>
    public class QueueTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose removes with everything in it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "fta-queue-" + Guid.NewGuid().ToString("N"));

        public QueueTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void UploadSnifferMovesMatchingFilesIntoUploadFolderAndQueuesThem()
        {
            File.WriteAllText(Path.Combine(_folder, "status1.xml"), "<status/>");
            File.WriteAllText(Path.Combine(_folder, "other.xml"), "<other/>");
            var queue = new BlockingCollection<string>();

            using (var sniffer = new UploadSniffer(ref queue, _folder, 60, "status*.xml"))
            {
                sniffer.Run();
            }

            // The queued entry is the moved path inside Upload.001, not the original input path.
            var moved = Path.Combine(_folder, "Upload.001", "status1.xml");
            Assert.Equal(new[] { moved }, queue.ToArray());
            Assert.True(File.Exists(moved));
            Assert.False(File.Exists(Path.Combine(_folder, "status1.xml")));
            Assert.True(File.Exists(Path.Combine(_folder, "other.xml")));
        }

        [Fact]
        public async Task UploadSnifferRunSkipsWhileATimedCheckWaitsForAFullQueue()
        {
            File.WriteAllText(Path.Combine(_folder, "status2.xml"), "<status/>");
            // Capacity 1 with one item already in it: the timed check that moves status2.xml then
            // blocks when it adds that path.
            var queue = new BlockingCollection<string>(1) { "status1.xml" };

            // Interval 1 with EnableTimer makes the timed check fire on its own soon after
            // construction.
            using (var sniffer = new UploadSniffer(ref queue, _folder, 1, "status*.xml") { EnableTimer = true })
            {
                Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(_folder, "Upload.001", "status2.xml")), 10000));

                // Run on another task must return within five seconds while the timed check is
                // still blocked, so it skips rather than waits.
                var run = Task.Run(() => sniffer.Run());
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
                // Taking the old item frees the slot, letting the blocked timed check add
                // status2's path, so the count goes back to 1.
                Assert.Equal("status1.xml", queue.Take());
                Assert.True(SpinWait.SpinUntil(() => queue.Count == 1, 10000));
            }
        }

        [Fact]
        public async Task FileUploaderIsActiveWhileItWaitsToReadAFile()
        {
            var file = Path.Combine(_folder, "status1.xml");
            var queue = new BlockingCollection<string>();
            var uploader = new FileUploader(ref queue, Configuration.ProcessType.Statuses);
            // A background thread keeps the uploader's loop from holding the test process open.
            new Thread(uploader.Run) { IsBackground = true }.Start();

            // still being written: the uploader waits 30 seconds before it tries to read it again
            using (new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                queue.Add(file);
                Assert.True(SpinWait.SpinUntil(() => uploader.FileName == file, 10000));

                // Reading IsActive on a task with a five-second limit shows the property answers,
                // and reports true, during the uploader's wait.
                var active = Task.Run(() => uploader.IsActive);
                Assert.Same(active, await Task.WhenAny(active, Task.Delay(5000)));
                Assert.True(await active);
            }
        }

        [Fact]
        public void FileWatcherQueuesCreatedFilesMatchingItsFilter()
        {
            var queue = new BlockingCollection<string>();
            using (var watcher = new FileWatcher(ref queue, _folder, false, "*.xml") { EnableRaisingEvents = true })
            {
                File.WriteAllText(Path.Combine(_folder, "other.txt"), "text");
                File.WriteAllText(Path.Combine(_folder, "status1.xml"), "<status/>");

                string queued;
                Assert.True(queue.TryTake(out queued, 10000));
                Assert.Equal(Path.Combine(_folder, "status1.xml"), queued);
                // A second take with a one-second timeout finds nothing: other.txt was filtered
                // out and status1.xml was queued once.
                Assert.False(queue.TryTake(out queued, 1000));
            }
        }
    }
}
