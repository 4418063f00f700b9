/*
 * Wraps an Aliyun OSS client bound to one bucket. It moves files, streams and text to and from
 * storage, and can gzip-compress data on upload and decompress it on download. Uploads hook the
 * SDK's progress callback and re-raise it as OnUploaded, tagged with the remote path stored in
 * _CurrentUpload. Downloads read the object in _BufferSize chunks into memory, raise OnDownloaded
 * at most once every 50 ms, and then write the file. The async variants either run the synchronous
 * download on a task or await only the object fetch.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using Aliyun.OSS;

namespace Legacy {
    public class OSS {
        /// <summary>
        /// Created once in the constructor and shared by every upload and download call.
        /// </summary>
        private readonly OssClient _Client;
        private readonly string _Bucket;
        private readonly int _BufferSize;
        /// <summary>
        /// Set by the file-path Upload before sending, and read by UploadProgress to name the
        /// object in each OnUploaded event.
        /// </summary>
        private string _CurrentUpload;
        private int _SpeedLimit;

        public delegate void OSSTransferEventHandler(object sender, OSSTransferEventArgs args);
        public event OSSTransferEventHandler OnUploaded;
        public event OSSTransferEventHandler OnDownloaded;

        public OSS(string endpoint, string key, string secret, string bucket, int bufferSize = 4096, int speedLimit = 0) {
            _Client = new OssClient(endpoint, key, secret);
            _Bucket = bucket;
            _BufferSize = bufferSize;
            _SpeedLimit = speedLimit;
        }

        /// <summary>
        /// Returns the number of bytes sent. When compress is true this is the size of the gzip
        /// output, otherwise the file size.
        /// </summary>
        public long Upload(string filePath, string remotePath, bool compress) {
            long length = 0;
            _CurrentUpload = remotePath;
            if (compress) {
                using (MemoryStream ms = new MemoryStream()) {
                    // leaveOpen is true, so disposing the GZipStream flushes the gzip trailer into
                    // ms without closing ms. ms must stay readable for the length and the upload
                    // below.
                    using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress, true)) {
                        using (FileStream fs = File.OpenRead(filePath)) {
                            fs.CopyTo(gzip);
                        }
                    }

                    // Rewinds after compression so the request reads the compressed bytes from
                    // their start.
                    ms.Seek(0, SeekOrigin.Begin);
                    length = ms.Length;
                    PutObjectRequest req = new PutObjectRequest(_Bucket, remotePath, ms);
                    req.StreamTransferProgress += UploadProgress;
                    _Client.PutObject(req);
                }
            } else {
                using (FileStream fs = File.OpenRead(filePath)) {
                    length = fs.Length;

                    PutObjectRequest req = new PutObjectRequest(_Bucket, remotePath, fs);
                    req.StreamTransferProgress += UploadProgress;

                    _Client.PutObject(req);
                }
            }

            return length;
        }

        /// <summary>
        /// The caller keeps ownership of stream, and it is not disposed here.
        /// </summary>
        public void Upload(Stream stream, string remotePath) {
            PutObjectRequest req = new PutObjectRequest(_Bucket, remotePath, stream);
            req.StreamTransferProgress += UploadProgress;
            _Client.PutObject(req);
        }

        /// <summary>
        /// Encodes text as UTF-8 and uploads it without progress events.
        /// </summary>
        public void UploadText(string text, string remotePath) {
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(text))) {
                _Client.PutObject(_Bucket, remotePath, ms);
            }
        }

        private void UploadProgress(object sender, StreamTransferProgressArgs args) {
            // Delta is always 0 in upload events. Transfered and Total come straight from the
            // SDK's progress arguments.
            OnUploaded?.Invoke(this, new OSSTransferEventArgs(args.TransferredBytes, args.TotalBytes, 0, _CurrentUpload));
        }

        /// <summary>
        /// Returns false without touching dest when the object is missing. Otherwise it reads the
        /// whole object into memory before creating dest, so peak memory is about the object size.
        /// </summary>
        public bool Download(string path, string dest, bool decompress) {
            if (!_Client.DoesObjectExist(_Bucket, path)) {
                return false;
            }
            using (OssObject obj = _Client.GetObject(_Bucket, path)) {
                long total = obj.Metadata.ContentLength;

                FileInfo fi = new FileInfo(dest);
                // Creates any missing parent directories of dest so that File.Create below can
                // open the file.
                if (!fi.Directory.Exists) {
                    Directory.CreateDirectory(fi.DirectoryName);
                }

                using (MemoryStream ms = new MemoryStream()) {
                    byte[] buffer = new byte[_BufferSize];
                    int read;
                    long currentBytes = 0;
                    long deltaBytes = 0;

                    DateTime last = DateTime.Now;
                    // Read returns 0 only at the end of the stream, which ends the loop.
                    while ((read = obj.Content.Read(buffer, 0, buffer.Length)) > 0) {
                        ms.Write(buffer, 0, read);
                        currentBytes += read;
                        deltaBytes += read;

                        DateTime now = DateTime.Now;

                        // Events are throttled to at most one per 50 ms; what is read after the
                        // last event is reported once the loop ends.
                        if (now.Subtract(last).TotalMilliseconds >= 50) {
                            OnDownloaded?.Invoke(this, new OSSTransferEventArgs(currentBytes, total, deltaBytes, path));
                            deltaBytes = 0;
                            last = now;
                        }
                    }
                    // Reports the bytes read since the last throttled event. For example, if an
                    // event fires at 50 ms and the stream ends 20 ms later, this call sends that
                    // remaining delta, with currentBytes equal to the total read.
                    if (deltaBytes > 0) {
                        OnDownloaded?.Invoke(this, new OSSTransferEventArgs(currentBytes, total, deltaBytes, path));
                    }

                    // Rewinds the buffered object so the copy or decompression starts at byte 0.
                    ms.Position = 0;
                    using (FileStream fileStream = File.Create(dest))
                    {
                        // With decompress set, the data must be gzip, such as Upload writes when
                        // compress is true, and dest receives the inflated bytes.
                        if (decompress)
                        {
                            using (GZipStream decompressionStream = new GZipStream(ms, CompressionMode.Decompress))
                            {
                                decompressionStream.CopyTo(fileStream);
                            }
                        }
                        else
                        {
                            ms.CopyTo(fileStream);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the blocking Download on a task-pool thread. The result and any exception surface
        /// through the returned task.
        /// </summary>
        public Task<bool> DownloadAsync(string path, string dest, bool decompress) {
            return Task.Factory.StartNew(() => {
                return Download(path, dest, decompress);
            });
        }

        /// <summary>
        /// Skips the existence check, so a missing object throws instead of returning false.
        /// </summary>
        public async Task<bool> DownloadAsync2(string path, string dest, bool decompress) {
            using OssObject obj = await Task<OssObject>.Factory.FromAsync(
                (callback, state) => _Client.BeginGetObject(_Bucket, path, callback, state),
                _Client.EndGetObject,
                null);
            // Only the object fetch is awaited, through the Begin/End pair. The reads, events and
            // file write below run synchronously on the continuing thread, in the same steps as
            // Download.
            long total = obj.Metadata.ContentLength;

            FileInfo fi = new FileInfo(dest);
            if (!fi.Directory.Exists) {
                Directory.CreateDirectory(fi.DirectoryName);
            }

            using (MemoryStream ms = new MemoryStream()) {
                byte[] buffer = new byte[_BufferSize];
                int read;
                long currentBytes = 0;
                long deltaBytes = 0;

                DateTime last = DateTime.Now;
                while ((read = obj.Content.Read(buffer, 0, buffer.Length)) > 0) {
                    ms.Write(buffer, 0, read);
                    currentBytes += read;
                    deltaBytes += read;

                    DateTime now = DateTime.Now;

                    if (now.Subtract(last).TotalMilliseconds >= 50) {
                        OnDownloaded?.Invoke(this, new OSSTransferEventArgs(currentBytes, total, deltaBytes, path));
                        deltaBytes = 0;
                        last = now;
                    }
                }
                if (deltaBytes > 0) {
                    OnDownloaded?.Invoke(this, new OSSTransferEventArgs(currentBytes, total, deltaBytes, path));
                }

                ms.Position = 0;
                using (FileStream fileStream = File.Create(dest))
                {
                    if (decompress)
                    {
                        using (GZipStream decompressionStream = new GZipStream(ms, CompressionMode.Decompress))
                        {
                            decompressionStream.CopyTo(fileStream);
                        }
                    }
                    else
                    {
                        ms.CopyTo(fileStream);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Runs DownloadText on a task-pool thread.
        /// </summary>
        public Task<string> DownloadTextAsync(string path) {
            return Task.Factory.StartNew(() => {
                return DownloadText(path);
            });
        }

        /// <summary>
        /// Returns an empty string both for a missing object and for one over 1048576 bytes.
        /// Callers cannot tell either case from an object that is really empty.
        /// </summary>
        public string DownloadText(string path) {
            if (!_Client.DoesObjectExist(_Bucket, path)) {
                return string.Empty;
            }
            using (OssObject obj = _Client.GetObject(_Bucket, path)) {
                if (obj.Metadata.ContentLength > 1024 * 1024) // 文件最大 1Mb
                {
                    return string.Empty;
                }
                using (MemoryStream ms = new MemoryStream()) {
                    byte[] buffer = new byte[_BufferSize];
                    int read;

                    while ((read = obj.Content.Read(buffer, 0, buffer.Length)) > 0) {
                        ms.Write(buffer, 0, read);
                    }

                    ms.Seek(0, SeekOrigin.Begin);
                    // StreamReader defaults to UTF-8 and honours a byte order mark, which matches
                    // how UploadText encodes its text.
                    using (StreamReader reader = new StreamReader(ms)) {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
    }
}
