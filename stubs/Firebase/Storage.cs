// Stand-in for the Firebase SDK's Firebase.Storage (no cloud storage here): a store of files kept in memory for
// the whole process, so what is put can be read back; reading or deleting a missing file faults the task with a
// StorageException (object not found, HTTP 404).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Firebase.Storage
{
    public sealed class FirebaseStorage
    {
        static FirebaseStorage defaultInstance;
        internal readonly Dictionary<string, StoredFile> Files = new Dictionary<string, StoredFile>();

        internal sealed class StoredFile
        {
            internal byte[] Bytes;
            internal string ContentType;
        }

        /// <summary>
        /// Fixed here; the SDK takes the bucket from the app's configuration.
        /// </summary>
        internal string Bucket => "in-memory-bucket";

        public static FirebaseStorage DefaultInstance
        {
            get
            {
                if (defaultInstance == null)
                {
                    defaultInstance = new FirebaseStorage();
                    UnityEngine.EngineLoop.OnReset += defaultInstance.Files.Clear;
                }
                return defaultInstance;
            }
        }

        // Kept as set; nothing here retries, as nothing here fails to arrive.
        public TimeSpan MaxUploadRetryTime { get; set; }

        public StorageReference RootReference => new StorageReference(this, "");

        public StorageReference GetReference(string path)
        {
            return new StorageReference(this, string.Join("/", (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)));
        }
    }

    public sealed class StorageReference
    {
        readonly FirebaseStorage storage;
        readonly string path;

        internal StorageReference(FirebaseStorage storage, string path)
        {
            this.storage = storage;
            this.path = path;
        }

        // Reads the local file (a path or a file:// URL) and stores its bytes here.
        public Task<StorageMetadata> PutFileAsync(string filePath, MetadataChange customMetadata = null)
        {
            string local = filePath ?? "";
            if (local.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                local = new Uri(local).LocalPath;
            if (!File.Exists(local))
                return Task.FromException<StorageMetadata>(new StorageException(StorageException.Unknown, 0, false,
                    "The file to upload does not exist: " + filePath));
            var file = new FirebaseStorage.StoredFile
            {
                Bytes = File.ReadAllBytes(local),
                ContentType = customMetadata?.ContentType ?? "application/octet-stream",
            };
            lock (storage.Files)
                storage.Files[path] = file;
            // The metadata returned is empty, where the SDK's carries details of the stored object
            // such as its path and size.
            return Task.FromResult(new StorageMetadata());
        }

        public Task<byte[]> GetBytesAsync(long maxDownloadSizeBytes)
        {
            FirebaseStorage.StoredFile file;
            lock (storage.Files)
                storage.Files.TryGetValue(path, out file);
            if (file == null)
                return Task.FromException<byte[]>(NotFound());
            if (file.Bytes.Length > maxDownloadSizeBytes)
                return Task.FromException<byte[]>(new StorageException(StorageException.Unknown, 0, false,
                    "The file is larger than the allowed " + maxDownloadSizeBytes + " bytes"));
            return Task.FromResult((byte[])file.Bytes.Clone());
        }

        public Task DeleteAsync()
        {
            bool removed;
            lock (storage.Files)
                removed = storage.Files.Remove(path);
            return removed ? Task.CompletedTask : Task.FromException(NotFound());
        }

        StorageException NotFound()
        {
            return new StorageException(StorageException.ObjectNotFound, 404, false, "Object does not exist at location: " + this);
        }

        public override string ToString()
        {
            return "gs://" + storage.Bucket + "/" + path;
        }
    }

    // What an upload is told about the file.
    public sealed class MetadataChange
    {
        public string ContentType { get; set; }
    }

    // The result of an upload.
    public sealed class StorageMetadata
    {
        internal StorageMetadata()
        {
        }
    }

    public sealed class StorageException : Exception
    {
        internal const int Unknown = -13000, ObjectNotFound = -13010;

        internal StorageException(int errorCode, int httpResultCode, bool recoverable, string message) : base(message)
        {
            ErrorCode = errorCode;
            HttpResultCode = httpResultCode;
            IsRecoverableException = recoverable;
        }

        public int ErrorCode { get; }
        public int HttpResultCode { get; }
        public bool IsRecoverableException { get; }
    }
}
