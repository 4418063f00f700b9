// Stand-in for the MpqLib library, which no registry here serves. It opens and edits MPQ archives
// through StormLib (Debian's libstorm-dev, loaded as the native library "storm"), with only the
// members that the client calls.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MpqLib
{
    public class MpqArchive : IDisposable
    {
        private const uint MPQ_OPEN_READ_ONLY = 0x00000100;
        private const uint SFILE_OPEN_FROM_MPQ = 0x00000000;
        private const uint MPQ_FILE_COMPRESS = 0x00000200;
        private const uint MPQ_FILE_REPLACEEXISTING = 0x80000000;
        private const uint MPQ_COMPRESSION_ZLIB = 0x02;
        private const uint MPQ_COMPRESSION_NEXT_SAME = 0xFFFFFFFF;

        private IntPtr _Handle;

        /// <summary>
        /// Opens an existing archive; FileAccess.Read opens it read-only.
        /// </summary>
        public MpqArchive(string path, FileAccess access)
        {
            uint flags = access == FileAccess.Read ? MPQ_OPEN_READ_ONLY : 0;
            Check(SFileOpenArchive(path, 0, flags, out _Handle), $"open {path}");
        }

        public bool HasFile(string name)
        {
            return SFileHasFile(_Handle, name);
        }

        public void ExtractFile(string name, string destPath)
        {
            Check(SFileExtractFile(_Handle, name, destPath, SFILE_OPEN_FROM_MPQ), $"extract {name}");
        }

        public string ReadAllText(string name)
        {
            Check(SFileOpenFileEx(_Handle, name, SFILE_OPEN_FROM_MPQ, out IntPtr file), $"open {name}");
            try
            {
                byte[] data = new byte[SFileGetFileSize(file, IntPtr.Zero)];
                Check(SFileReadFile(file, data, (uint)data.Length, out uint read, IntPtr.Zero) && read == data.Length, $"read {name}");
                using (StreamReader reader = new StreamReader(new MemoryStream(data)))
                {
                    return reader.ReadToEnd();
                }
            }
            finally
            {
                SFileCloseFile(file);
            }
        }

        /// <summary>
        /// Adds the file compressed, replacing one of the same name.
        /// </summary>
        public Task AddFileFromDiskExAsync(string diskPath, string archivedName)
        {
            return Task.Run(() => Check(SFileAddFileEx(_Handle, diskPath, archivedName, MPQ_FILE_COMPRESS | MPQ_FILE_REPLACEEXISTING, MPQ_COMPRESSION_ZLIB, MPQ_COMPRESSION_NEXT_SAME), $"add {archivedName}"));
        }

        public void Flush()
        {
            Check(SFileFlushArchive(_Handle), "flush");
        }

        public void Dispose()
        {
            if (_Handle != IntPtr.Zero)
            {
                SFileCloseArchive(_Handle);
                _Handle = IntPtr.Zero;
            }
        }

        private static void Check(bool succeeded, string what)
        {
            if (!succeeded)
            {
                throw new IOException($"MPQ: cannot {what} (error {GetLastError()})");
            }
        }

        [DllImport("storm", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileOpenArchive(string name, uint priority, uint flags, out IntPtr mpq);

        [DllImport("storm", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileHasFile(IntPtr mpq, string name);

        [DllImport("storm", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileExtractFile(IntPtr mpq, string name, string destPath, uint searchScope);

        [DllImport("storm", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileOpenFileEx(IntPtr mpq, string name, uint searchScope, out IntPtr file);

        [DllImport("storm")]
        private static extern uint SFileGetFileSize(IntPtr file, IntPtr sizeHigh);

        [DllImport("storm")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileReadFile(IntPtr file, byte[] buffer, uint toRead, out uint read, IntPtr overlapped);

        [DllImport("storm")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileCloseFile(IntPtr file);

        [DllImport("storm", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileAddFileEx(IntPtr mpq, string diskPath, string archivedName, uint flags, uint compression, uint compressionNext);

        [DllImport("storm")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileFlushArchive(IntPtr mpq);

        [DllImport("storm")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileCloseArchive(IntPtr mpq);

        [DllImport("storm")]
        private static extern uint GetLastError();
    }
}
