using System;
using System.Collections.Concurrent;
using System.IO;
using File_Transfer_Manager.Listener;
using File_Transfer_Manager.Watcher;
using Xunit;

namespace File_Transfer_Tests
{
    /// <summary>The library's queue parts, used on their own by a caller.</summary>
    public class QueueTests : IDisposable
    {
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

            var moved = Path.Combine(_folder, "Upload.001", "status1.xml");
            Assert.Equal(new[] { moved }, queue.ToArray());
            Assert.True(File.Exists(moved));
            Assert.False(File.Exists(Path.Combine(_folder, "status1.xml")));
            Assert.True(File.Exists(Path.Combine(_folder, "other.xml")));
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
                Assert.False(queue.TryTake(out queued, 1000));
            }
        }
    }
}
