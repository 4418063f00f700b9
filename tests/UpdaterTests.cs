/*
 * Checks Updater's patch table parsing, stamping a version into Wow.exe and reading the build
 * back, and the two writers of realm settings. The constructor makes a new temporary folder the
 * working folder, and Dispose restores the previous working folder before deleting the temporary
 * one.
 */
using System;
using System.IO;
using System.Linq;
using LegacyCommunityClient.Utilities;
using Xunit;

namespace Legacy.Tests {
    // Updater works on the working folder, so each test runs in a folder of its own.
    public class UpdaterTests : IDisposable {
        private readonly string _Previous = Environment.CurrentDirectory;
        private readonly string _ClientDir = Path.Combine(Path.GetTempPath(), "legacy-client-" + Guid.NewGuid().ToString("N"));

        public UpdaterTests() {
            Directory.CreateDirectory(_ClientDir);
            Environment.CurrentDirectory = _ClientDir;
        }

        public void Dispose() {
            Environment.CurrentDirectory = _Previous;
            Directory.Delete(_ClientDir, true);
        }

        [Fact]
        public void ParsePatchTableReadsEntriesAndTotalSize() {
            // The text mixes CRLF and LF line endings and has a blank line. Trim removes the
            // trailing \r and the blank line is skipped, so two entries result and their sizes
            // give 1000 + 234 = 1234.
            var entries = Updater.ParsePatchTable("Data/patch-M.MPQ|1000|a1b2|1\r\n\r\nWow.exe|234|c3d4|0\n");

            Assert.Equal(2, entries.Count);
            Assert.Equal("a1b2", entries["Data/patch-M.MPQ"].FileHash);
            Assert.True(entries["Data/patch-M.MPQ"].Compressed);
            Assert.Equal(234, entries["Wow.exe"].FileSize);
            Assert.False(entries["Wow.exe"].Compressed);
            Assert.Equal(1234, Updater.GetTotalDataSize(entries));
        }

        [Fact]
        public void UpdateClientVersionStampsTheBuildThatGetClientBuildReads() {
            Assert.Equal(0, Updater.GetClientBuild());

            byte[] exe = new byte[300];
            // The signature sits at offset 100, and 52 bytes from there end well inside the
            // 300-byte file, so the block is found.
            new byte[] { 0xBD, 0x04, 0xEF, 0xFE, 0x00, 0x00, 0x01, 0x00 }.CopyTo(exe, 100);
            File.WriteAllBytes("Wow.exe", exe);
            using (var fs = File.Open("Wow.exe", FileMode.OpenOrCreate, FileAccess.ReadWrite)) {
                Updater.UpdateClientVersion(fs, 3, 3, 5, 12340);
            }

            Assert.Equal(12340, Updater.GetClientBuild());
            byte[] stamped = File.ReadAllBytes("Wow.exe");
            // The file version starts 8 bytes after the signature, at 108, as two little-endian
            // DWORDs. 3<<16|3 gives 03 00 03 00, and 5<<16|12340 gives 34 30 05 00 because 12340
            // is 0x3034. The product version repeats these bytes in the next 8.
            byte[] version = { 0x03, 0x00, 0x03, 0x00, 0x34, 0x30, 0x05, 0x00 };
            Assert.Equal(version.Concat(version), stamped.Skip(108).Take(16));
            Assert.Equal(exe.Length, stamped.Length);

            // A file with no signature reads as build 0.
            File.WriteAllBytes("Wow.exe", new byte[300]);
            Assert.Equal(0, Updater.GetClientBuild());
        }

        [Fact]
        public void UpdateWTFReplacesRealmSettingsAndKeepsOtherLines() {
            Directory.CreateDirectory("WTF");
            File.WriteAllLines(Path.Combine("WTF", "Config.wtf"), new[] {
                "SET locale \"zhCN\"",
                "SET realmlist \"old.example:3724\"",
                "SET realmName \"Old\"",
                "SET gxResolution \"1024x768\""
            });

            Updater.UpdateWTF("127.0.0.1", 3725, "遗产");

            var lines = File.ReadAllLines(Path.Combine("WTF", "Config.wtf"));
            // The old line spells realmlist in lower case. IsSetting ignores case, so that line is
            // dropped together with realmName, and the two new lines bring the count back to 4.
            Assert.Equal(4, lines.Length);
            Assert.Contains("SET locale \"zhCN\"", lines);
            Assert.Contains("SET gxResolution \"1024x768\"", lines);
            Assert.Contains("SET realmList \"127.0.0.1:3725\"", lines);
            Assert.Contains("SET realmName \"遗产\"", lines);
        }

        [Fact]
        public void UpdateRealmlistWritesRealmlistFile() {
            Updater.UpdateRealmlist("SET realmlist 127.0.0.1:3724");

            Assert.Equal("SET realmlist 127.0.0.1:3724", File.ReadAllText(Path.Combine("Data", "zhCN", "realmlist.wtf")));
        }
    }
}
