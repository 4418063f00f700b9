/*
 * Checks Legacy.OSS against a store on disk. Each test instance builds its own OSS over a fresh
 * temporary folder with a store folder inside it, and Dispose deletes that folder, so no object
 * outlives a test. The tests fix how compressed and plain transfers round-trip, what each download
 * path gives for a missing object, how progress events add up, and the size limit on text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Legacy;
using Xunit;

namespace Legacy.Tests {
    public class OSSTests : IDisposable {
        private readonly string _Root = Path.Combine(Path.GetTempPath(), "legacy-oss-" + Guid.NewGuid().ToString("N"));
        private readonly OSS _OSS;

        public OSSTests() {
            Directory.CreateDirectory(_Root);
            _OSS = new OSS(Path.Combine(_Root, "store"), "key", "secret", "bucket");
        }

        public void Dispose() {
            Directory.Delete(_Root, true);
        }

        private string LocalFile(string name, byte[] content) {
            string path = Path.Combine(_Root, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// Seeding Random with the length makes the bytes repeatable. Zeroing every even byte makes
        /// the data compressible, which the size check in the first test relies on, since fully
        /// random bytes can grow when compressed.
        /// </summary>
        private static byte[] Sample(int length) {
            byte[] data = new byte[length];
            new Random(length).NextBytes(data);
            for (int i = 0; i < length; i += 2) {
                data[i] = 0;
            }
            return data;
        }

        [Fact]
        public void UploadCompressedThenDownloadDecompressedGivesSameBytes() {
            byte[] data = Sample(100000);
            long length = _OSS.Upload(LocalFile("a.bin", data), "repo/Data/a.bin", true);

            string dest = Path.Combine(_Root, "out", "Data", "a.bin");
            Assert.True(_OSS.Download("repo/Data/a.bin", dest, true));
            Assert.Equal(data, File.ReadAllBytes(dest));

            string raw = Path.Combine(_Root, "raw.gz");
            Assert.True(_OSS.Download("repo/Data/a.bin", raw, false));
            // A download without decompression gives the stored bytes, so their length must equal
            // what Upload returned and be smaller than the input.
            Assert.Equal(new FileInfo(raw).Length, length);
            Assert.True(length < data.Length);
        }

        [Fact]
        public void DownloadOfMissingObjectReturnsFalseAndWritesNothing() {
            string dest = Path.Combine(_Root, "missing.bin");
            Assert.False(_OSS.Download("repo/missing.bin", dest, false));
            Assert.False(File.Exists(dest));
        }

        [Fact]
        public async Task DownloadDeltasAddUpToObjectSize() {
            byte[] data = Sample(300000);
            _OSS.Upload(LocalFile("b.bin", data), "repo/b.bin", false);
            long sum = 0;
            // Both async paths must report every byte exactly once, so the deltas add up to the
            // object size; the sum is reset between the two paths.
            _OSS.OnDownloaded += (sender, args) => sum += args.Delta;

            Assert.True(await _OSS.DownloadAsync("repo/b.bin", Path.Combine(_Root, "b.out"), false));
            Assert.Equal(data.Length, sum);

            sum = 0;
            Assert.True(await _OSS.DownloadAsync2("repo/b.bin", Path.Combine(_Root, "b2.out"), false));
            Assert.Equal(data.Length, sum);

            // The fetched object is released, so the same object can be written again.
            _OSS.Upload(LocalFile("b.bin", data), "repo/b.bin", false);
        }

        [Fact]
        public void TextRoundTripsAndMissingOrLargeTextIsEmpty() {
            _OSS.UploadText("更新版本 12340:1700000000", "updates/1/build");
            Assert.Equal("更新版本 12340:1700000000", _OSS.DownloadText("updates/1/build"));

            Assert.Equal(string.Empty, _OSS.DownloadText("updates/2/build"));

            // A text of 1 MiB plus one byte must come back empty, just like a missing key.
            _OSS.UploadText(new string('x', 1024 * 1024 + 1), "updates/3/build");
            Assert.Equal(string.Empty, _OSS.DownloadText("updates/3/build"));
        }

        [Fact]
        public void UploadStreamSendsFromCurrentPosition() {
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes("skip:keep"))) {
                // Position 5 is just past "skip:", so only "keep" should be stored.
                ms.Position = 5;
                _OSS.Upload(ms, "repo/part.txt");
            }
            Assert.Equal("keep", _OSS.DownloadText("repo/part.txt"));
        }

        [Fact]
        public async Task DownloadAsync2OfMissingObjectFaults() {
            // The task is held before it is awaited so its state can be checked afterwards.
            // Download returns false for a missing object, but DownloadAsync2 must fault.
            Task<bool> task = _OSS.DownloadAsync2("repo/missing.bin", Path.Combine(_Root, "missing.bin"), false);
            await Assert.ThrowsAnyAsync<Exception>(() => task);
            Assert.True(task.IsFaulted);
        }
    }
}
