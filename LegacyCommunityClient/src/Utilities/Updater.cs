using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LegacyCommunityClient.Utilities
{
    /// <summary>
    /// Update work on the client folder, which is the working folder.
    /// </summary>
    public static class Updater
    {
        // VS_FIXEDFILEINFO.dwSignature, little-endian
        private static readonly byte[] FixedFileInfoSignature = { 0xBD, 0x04, 0xEF, 0xFE };
        private const int FixedFileInfoSize = 52;

        private static string ClientDir => Environment.CurrentDirectory;

        /// <summary>
        /// Reads a patch table: one entry a line, path|size|hash|compressed with compressed 1 or 0.
        /// Blank lines are skipped.
        /// </summary>
        public static Dictionary<string, PatchEntry> ParsePatchTable(string text)
        {
            var entries = new Dictionary<string, PatchEntry>();
            foreach (string line in text.Split('\n'))
            {
                string entry = line.Trim();
                if (entry.Length == 0)
                {
                    continue;
                }
                string[] fields = entry.Split('|');
                entries[fields[0]] = new PatchEntry
                {
                    FileSize = Convert.ToInt64(fields[1]),
                    FileHash = fields[2],
                    Compressed = fields[3] == "1"
                };
            }
            return entries;
        }

        public static long GetTotalDataSize(Dictionary<string, PatchEntry> entries)
        {
            return entries.Values.Sum(entry => entry.FileSize);
        }

        // Offset of the VS_FIXEDFILEINFO block, or -1
        private static int FindFixedFileInfo(byte[] data)
        {
            int at = data.AsSpan().IndexOf(FixedFileInfoSignature);
            return at >= 0 && at + FixedFileInfoSize <= data.Length ? at : -1;
        }

        /// <summary>
        /// The build of Wow.exe: the low word of its file version's second DWORD; 0 when Wow.exe is
        /// missing or holds no version block.
        /// </summary>
        public static UInt16 GetClientBuild()
        {
            string exe = Path.Combine(ClientDir, "Wow.exe");
            if (!File.Exists(exe))
            {
                return 0;
            }
            byte[] data = File.ReadAllBytes(exe);
            int at = FindFixedFileInfo(data);
            return at < 0 ? (UInt16)0 : BitConverter.ToUInt16(data, at + 12);
        }

        /// <summary>
        /// Writes verHigh.verMid.verLow.build as file and product version into the version block of
        /// the stream; a stream without the block is left as it is.
        /// </summary>
        public static void UpdateClientVersion(Stream stream, UInt16 verHigh, UInt16 verMid, UInt16 verLow, UInt16 build)
        {
            byte[] data = new byte[stream.Length];
            stream.Position = 0;
            stream.ReadExactly(data);
            int at = FindFixedFileInfo(data);
            if (at < 0)
            {
                return;
            }
            byte[] versionMS = BitConverter.GetBytes((UInt32)(verHigh << 16 | verMid));
            byte[] versionLS = BitConverter.GetBytes((UInt32)(verLow << 16 | build));
            stream.Position = at + 8;
            stream.Write(versionMS);
            stream.Write(versionLS);
            stream.Write(versionMS);
            stream.Write(versionLS);
        }

        public static void UpdateRealmlist(string line)
        {
            string dir = Path.Combine(ClientDir, "Data", "zhCN");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "realmlist.wtf"), line);
        }

        /// <summary>
        /// Sets realmList and realmName in WTF\Config.wtf and keeps every other line.
        /// </summary>
        public static void UpdateWTF(string address, int port, string name)
        {
            string dir = Path.Combine(ClientDir, "WTF");
            string path = Path.Combine(dir, "Config.wtf");
            var lines = new List<string>();
            if (File.Exists(path))
            {
                lines.AddRange(File.ReadAllLines(path).Where(line => !IsSetting(line, "realmList") && !IsSetting(line, "realmName")));
            }
            lines.Add($"SET realmList \"{address}:{port}\"");
            lines.Add($"SET realmName \"{name}\"");
            Directory.CreateDirectory(dir);
            File.WriteAllLines(path, lines);
        }

        private static bool IsSetting(string line, string name)
        {
            return line.TrimStart().StartsWith($"SET {name} ", StringComparison.OrdinalIgnoreCase);
        }

        public static Int64 GetTimestampsNow()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public static void StartClient()
        {
            Process.Start(new ProcessStartInfo(Path.Combine(ClientDir, "Wow.exe")) { WorkingDirectory = ClientDir });
        }
    }
}
