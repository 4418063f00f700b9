// Stand-in for the Aliyun OSS SDK (Aliyun.OSS.SDK), which no registry here serves. It replaces the
// cloud store itself with a local folder: the endpoint names the folder, a bucket is a folder in
// it, and an object is one file in the bucket's folder named by its key escaped with
// Uri.EscapeDataString. Only the members that Legacy.OSS calls are here.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Aliyun.OSS {
    public class OssClient {
        private readonly string _Root;

        /// <summary>
        /// The key and secret are ignored here and the endpoint is used as a local folder path,
        /// whereas the SDK's client uses them to sign requests to the service endpoint.
        /// </summary>
        public OssClient(string endpoint, string accessKeyId, string accessKeySecret) {
            _Root = endpoint;
        }

        private string ObjectPath(string bucketName, string key) {
            return Path.Combine(_Root, bucketName, Uri.EscapeDataString(key));
        }

        /// <summary>
        /// Returns nothing here, whereas the SDK's PutObject returns a PutObjectResult.
        /// </summary>
        public void PutObject(PutObjectRequest request) {
            string path = ObjectPath(request.BucketName, request.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Stream content = request.Content;
            long total = content.CanSeek ? content.Length - content.Position : -1;
            long transferred = 0;
            byte[] buffer = new byte[81920];
            int read;
            using (FileStream fs = File.Create(path)) {
                while ((read = content.Read(buffer, 0, buffer.Length)) > 0) {
                    fs.Write(buffer, 0, read);
                    transferred += read;
                    request.OnProgress(transferred, total);
                }
            }
        }

        public void PutObject(string bucketName, string key, Stream content) {
            PutObject(new PutObjectRequest(bucketName, key, content));
        }

        public bool DoesObjectExist(string bucketName, string key) {
            return File.Exists(ObjectPath(bucketName, key));
        }

        /// <summary>
        /// Throws FileNotFoundException for a missing key.
        /// </summary>
        public OssObject GetObject(string bucketName, string key) {
            // The SDK reports a missing object with an OssException whose error code is NoSuchKey,
            // whereas here File.OpenRead's FileNotFoundException reaches the caller.
            return new OssObject(File.OpenRead(ObjectPath(bucketName, key)));
        }

        public IAsyncResult BeginGetObject(string bucketName, string key, AsyncCallback callback, object state) {
            TaskCompletionSource<OssObject> source = new TaskCompletionSource<OssObject>(state);
            Task.Run(() => {
                try {
                    source.SetResult(GetObject(bucketName, key));
                } catch (Exception e) {
                    source.SetException(e);
                }
                callback?.Invoke(source.Task);
            });
            return source.Task;
        }

        public OssObject EndGetObject(IAsyncResult asyncResult) {
            return ((Task<OssObject>)asyncResult).GetAwaiter().GetResult();
        }
    }

    public class PutObjectRequest {
        public PutObjectRequest(string bucketName, string key, Stream content) {
            BucketName = bucketName;
            Key = key;
            Content = content;
        }

        public string BucketName { get; }
        public string Key { get; }
        public Stream Content { get; }

        public event EventHandler<StreamTransferProgressArgs> StreamTransferProgress;

        internal void OnProgress(long transferred, long total) {
            StreamTransferProgress?.Invoke(this, new StreamTransferProgressArgs(transferred, total));
        }
    }

    public class StreamTransferProgressArgs : EventArgs {
        public StreamTransferProgressArgs(long transferredBytes, long totalBytes) {
            TransferredBytes = transferredBytes;
            TotalBytes = totalBytes;
        }

        public long TransferredBytes { get; }
        public long TotalBytes { get; }
    }

    public class OssObject : IDisposable {
        internal OssObject(FileStream content) {
            Content = content;
            Metadata = new ObjectMetadata { ContentLength = content.Length };
        }

        public Stream Content { get; }
        public ObjectMetadata Metadata { get; }

        public void Dispose() {
            Content.Dispose();
        }
    }

    public class ObjectMetadata {
        public long ContentLength { get; set; }
    }
}
