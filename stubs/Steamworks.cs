// Stand-in for the Steam client API (namespace Valve). Steam's client and servers can't be had
// on these machines, so this keeps the cloud files and published files of one user in memory
// for the life of the process, and answers every call from what was written to it. It has only
// the members that the tool window's pages call; every call responds at once.
namespace Valve
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public enum Result
    {
        OK,
        FileNotFound
    }

    public enum WorkshopFileType
    {
        First
    }

    public enum RemoteStoragePublishedFileVisibility
    {
        Public,
        FriendsOnly,
        Private
    }

    /// <summary>
    /// Entry point of the API: one RemoteStorage for the process.
    /// </summary>
    public static class Steamworks
    {
        private static readonly RemoteStorage remoteStorage = new RemoteStorage();

        public static RemoteStorage RemoteStorage
        {
            get { return remoteStorage; }
        }
    }

    /// <summary>
    /// The answer to an awaited call. The work is done when the call returns, so it has always
    /// responded.
    /// </summary>
    public class CallResponse
    {
        private readonly Result result;

        internal CallResponse(Result result)
        {
            this.result = result;
        }

        public bool HasResponded()
        {
            return true;
        }

        public Result GetResult()
        {
            return this.result;
        }
    }

    /// <summary>
    /// Answers PublishWorkshopFile, and CommitPublishedFileUpdate with the same shape.
    /// </summary>
    public class PublishWorkshopFileResponse : CallResponse
    {
        private readonly ulong publishedFileId;

        internal PublishWorkshopFileResponse(Result result, ulong publishedFileId) : base(result)
        {
            this.publishedFileId = publishedFileId;
        }

        public ulong GetPublishedFileId()
        {
            return this.publishedFileId;
        }
    }

    public class EnumerateUserPublishedFilesResponse : CallResponse
    {
        private readonly ulong[] publishedFileIds;
        private readonly int totalResultsCount;

        internal EnumerateUserPublishedFilesResponse(ulong[] publishedFileIds, int totalResultsCount) : base(Result.OK)
        {
            this.publishedFileIds = publishedFileIds;
            this.totalResultsCount = totalResultsCount;
        }

        public ulong[] GetPublisherFileIds()
        {
            return this.publishedFileIds;
        }

        public int GetTotalResultsCount()
        {
            return this.totalResultsCount;
        }
    }

    /// <summary>
    /// A copy of one published file's details as they were when asked for; an unknown id gives
    /// FileNotFound and empty details.
    /// </summary>
    public class GetPublishedFileDetailsResponse : CallResponse
    {
        private readonly ulong publishedFileId;
        private readonly PublishedFile details;

        internal GetPublishedFileDetailsResponse(ulong publishedFileId, PublishedFile details)
            : base(details == null ? Result.FileNotFound : Result.OK)
        {
            this.publishedFileId = publishedFileId;
            this.details = details ?? new PublishedFile();
        }

        public ulong GetPublishedFileId() { return this.publishedFileId; }
        public string GetTitle() { return this.details.Title; }
        public string GetDescription() { return this.details.Description; }
        public string GetFilename() { return this.details.FileName; }
        public int GetFileSize() { return this.details.File == null ? 0 : this.details.File.Length; }
        public DateTime GetTimeCreated() { return this.details.TimeCreated; }
        public DateTime GetTimeUpdated() { return this.details.TimeUpdated; }
        public RemoteStoragePublishedFileVisibility GetVisibility() { return this.details.Visibility; }

        /// <summary>
        /// The tags joined with ',', as the pages split them.
        /// </summary>
        public string GetTags() { return string.Join(",", this.details.Tags); }

        /// <summary>
        /// 0 when the file has no preview image.
        /// </summary>
        public ulong GetPreviewImageFileHandle() { return this.details.PreviewHandle; }
    }

    public class DownloadUgcResponse : CallResponse
    {
        private readonly int sizeInBytes;

        internal DownloadUgcResponse(Result result, int sizeInBytes) : base(result)
        {
            this.sizeInBytes = sizeInBytes;
        }

        public int GetSizeInBytes()
        {
            return this.sizeInBytes;
        }
    }

    /// <summary>
    /// The user's cloud files, published files and the downloadable content behind their preview
    /// images. Calls come from worker threads and the UI thread, so each takes the lock.
    /// </summary>
    public class RemoteStorage
    {
        private const int QuotaBytes = 100 * 1024 * 1024;

        /// <summary>
        /// Enumeration pages hold at most this many ids, as Steam's do.
        /// </summary>
        private const int EnumeratePageSize = 50;

        private readonly object sync = new object();
        private readonly Dictionary<string, CloudFile> cloudFiles = new Dictionary<string, CloudFile>();
        private readonly SortedDictionary<ulong, PublishedFile> publishedFiles = new SortedDictionary<ulong, PublishedFile>();
        private readonly Dictionary<ulong, byte[]> ugcContents = new Dictionary<ulong, byte[]>();
        private readonly Dictionary<ulong, PublishedFileUpdate> updates = new Dictionary<ulong, PublishedFileUpdate>();

        /// <summary>
        /// Published file ids, content handles and update handles are all taken from this count,
        /// so none is 0.
        /// </summary>
        private ulong lastId;

        internal RemoteStorage()
        {
        }

        #region Cloud Files
        /// <summary>
        /// Stores the bytes under the name, replacing a file of that name; false when they would
        /// pass the quota.
        /// </summary>
        public bool FileWrite(string name, byte[] data)
        {
            lock (this.sync)
            {
                CloudFile existing;
                int replaced = this.cloudFiles.TryGetValue(name, out existing) ? existing.Data.Length : 0;
                if ((long)this.GetStoredBytes() - replaced + data.Length > QuotaBytes)
                {
                    return false;
                }

                this.cloudFiles[name] = new CloudFile
                {
                    Data = (byte[])data.Clone(),
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                };
                return true;
            }
        }

        public int GetFileSize(string name)
        {
            lock (this.sync)
            {
                CloudFile file;
                return this.cloudFiles.TryGetValue(name, out file) ? file.Data.Length : 0;
            }
        }

        public bool FilePersisted(string name)
        {
            lock (this.sync)
            {
                return this.cloudFiles.ContainsKey(name);
            }
        }

        /// <summary>
        /// Unix seconds of the file's write, 0 when there is no such file.
        /// </summary>
        public long GetFileTimestamp(string name)
        {
            lock (this.sync)
            {
                CloudFile file;
                return this.cloudFiles.TryGetValue(name, out file) ? file.Timestamp : 0;
            }
        }

        public bool FileDelete(string name)
        {
            lock (this.sync)
            {
                return this.cloudFiles.Remove(name);
            }
        }

        public void GetQuota(out int total, out int available)
        {
            lock (this.sync)
            {
                total = QuotaBytes;
                available = QuotaBytes - this.GetStoredBytes();
            }
        }
        #endregion

        #region Published Files
        /// <summary>
        /// Publishes a copy of the cloud file, and of the preview when its name isn't empty, so
        /// both may be deleted from the cloud afterwards.
        /// </summary>
        public PublishWorkshopFileResponse PublishWorkshopFile(string file, string previewFile, uint appId, string title, string description, RemoteStoragePublishedFileVisibility visibility, string[] tags, WorkshopFileType type)
        {
            lock (this.sync)
            {
                CloudFile mainFile;
                CloudFile preview = null;
                if (!this.cloudFiles.TryGetValue(file, out mainFile) ||
                    (!string.IsNullOrEmpty(previewFile) && !this.cloudFiles.TryGetValue(previewFile, out preview)))
                {
                    return new PublishWorkshopFileResponse(Result.FileNotFound, 0);
                }

                DateTime now = DateTime.Now;
                ulong publishedFileId = ++this.lastId;
                this.publishedFiles[publishedFileId] = new PublishedFile
                {
                    Title = title,
                    Description = description,
                    FileName = file,
                    File = mainFile.Data,
                    PreviewHandle = preview == null ? 0 : this.AddUgcContent(preview.Data),
                    TimeCreated = now,
                    TimeUpdated = now,
                    Visibility = visibility,
                    Tags = tags
                };
                return new PublishWorkshopFileResponse(Result.OK, publishedFileId);
            }
        }

        /// <summary>
        /// The ids of the user's published files from startIndex on, in the order they were
        /// published, one page at a time.
        /// </summary>
        public EnumerateUserPublishedFilesResponse EnumerateUserPublishedFiles(uint startIndex)
        {
            lock (this.sync)
            {
                ulong[] page = this.publishedFiles.Keys.Skip((int)startIndex).Take(EnumeratePageSize).ToArray();
                return new EnumerateUserPublishedFilesResponse(page, this.publishedFiles.Count);
            }
        }

        public GetPublishedFileDetailsResponse GetPublishedFileDetails(ulong publishedFileId)
        {
            lock (this.sync)
            {
                PublishedFile details;
                this.publishedFiles.TryGetValue(publishedFileId, out details);
                return new GetPublishedFileDetailsResponse(publishedFileId, details == null ? null : details.Copy());
            }
        }
        #endregion

        #region Updates
        /// <summary>
        /// Opens a handle that collects changes to the published file until they are committed.
        /// </summary>
        public ulong CreatePublishedFileUpdateRequest(ulong publishedFileId)
        {
            lock (this.sync)
            {
                ulong handle = ++this.lastId;
                this.updates[handle] = new PublishedFileUpdate { PublishedFileId = publishedFileId };
                return handle;
            }
        }

        public bool UpdatePublishedFileTitle(ulong handle, string title)
        {
            return this.RecordUpdate(handle, update => update.Title = title);
        }

        public bool UpdatePublishedFileDescription(ulong handle, string description)
        {
            return this.RecordUpdate(handle, update => update.Description = description);
        }

        public bool UpdatePublishedFileTags(ulong handle, string[] tags)
        {
            return this.RecordUpdate(handle, update => update.Tags = tags);
        }

        public bool UpdatePublishedFileVisibility(ulong handle, RemoteStoragePublishedFileVisibility visibility)
        {
            return this.RecordUpdate(handle, update => update.Visibility = visibility);
        }

        public bool UpdatePublishedFileSetChangeDescription(ulong handle, string changeDescription)
        {
            return this.RecordUpdate(handle, update => update.ChangeDescription = changeDescription);
        }

        /// <summary>
        /// Names a cloud file; it is read when the update is committed.
        /// </summary>
        public bool UpdatePublishedFileFile(ulong handle, string file)
        {
            return this.RecordUpdate(handle, update => update.FileName = file);
        }

        /// <summary>
        /// Names a cloud file; it is read when the update is committed.
        /// </summary>
        public bool UpdatePublishedFilePreviewFile(ulong handle, string previewFile)
        {
            return this.RecordUpdate(handle, update => update.PreviewFileName = previewFile);
        }

        /// <summary>
        /// Applies the changes collected on the handle and closes it. A named cloud file that is
        /// gone by now, an unknown handle or an unknown published file gives FileNotFound and
        /// changes nothing.
        /// </summary>
        public PublishWorkshopFileResponse CommitPublishedFileUpdate(ulong handle)
        {
            lock (this.sync)
            {
                PublishedFileUpdate update;
                PublishedFile published = null;
                CloudFile newFile = null;
                CloudFile newPreview = null;
                if (!this.updates.TryGetValue(handle, out update) ||
                    !this.publishedFiles.TryGetValue(update.PublishedFileId, out published) ||
                    (update.FileName != null && !this.cloudFiles.TryGetValue(update.FileName, out newFile)) ||
                    (update.PreviewFileName != null && !this.cloudFiles.TryGetValue(update.PreviewFileName, out newPreview)))
                {
                    return new PublishWorkshopFileResponse(Result.FileNotFound, update == null ? 0 : update.PublishedFileId);
                }

                this.updates.Remove(handle);
                published.Title = update.Title ?? published.Title;
                published.Description = update.Description ?? published.Description;
                published.Tags = update.Tags ?? published.Tags;
                published.Visibility = update.Visibility ?? published.Visibility;
                published.ChangeDescription = update.ChangeDescription ?? published.ChangeDescription;
                if (newFile != null)
                {
                    published.FileName = update.FileName;
                    published.File = newFile.Data;
                }
                if (newPreview != null)
                {
                    this.ugcContents.Remove(published.PreviewHandle);
                    published.PreviewHandle = this.AddUgcContent(newPreview.Data);
                }
                published.TimeUpdated = DateTime.Now;
                return new PublishWorkshopFileResponse(Result.OK, update.PublishedFileId);
            }
        }
        #endregion

        #region Downloads
        /// <summary>
        /// Downloads the content behind a preview image handle; size 0 and FileNotFound for an
        /// unknown handle.
        /// </summary>
        public DownloadUgcResponse UGCDownload(ulong handle)
        {
            lock (this.sync)
            {
                byte[] content;
                if (!this.ugcContents.TryGetValue(handle, out content))
                {
                    return new DownloadUgcResponse(Result.FileNotFound, 0);
                }
                return new DownloadUgcResponse(Result.OK, content.Length);
            }
        }

        /// <summary>
        /// Gives up to count bytes of the downloaded content and returns how many it gave.
        /// </summary>
        public int UGCRead(ulong handle, out byte[] data, int count)
        {
            lock (this.sync)
            {
                byte[] content;
                this.ugcContents.TryGetValue(handle, out content);
                data = (content ?? new byte[0]).Take(count).ToArray();
                return data.Length;
            }
        }
        #endregion

        private int GetStoredBytes()
        {
            return this.cloudFiles.Values.Sum(file => file.Data.Length);
        }

        private ulong AddUgcContent(byte[] content)
        {
            ulong handle = ++this.lastId;
            this.ugcContents[handle] = content;
            return handle;
        }

        private bool RecordUpdate(ulong handle, Action<PublishedFileUpdate> change)
        {
            lock (this.sync)
            {
                PublishedFileUpdate update;
                if (!this.updates.TryGetValue(handle, out update))
                {
                    return false;
                }
                change(update);
                return true;
            }
        }

        private class CloudFile
        {
            public byte[] Data;
            public long Timestamp;
        }

        private class PublishedFileUpdate
        {
            public ulong PublishedFileId;
            public string Title;
            public string Description;
            public string[] Tags;
            public RemoteStoragePublishedFileVisibility? Visibility;
            public string ChangeDescription;
            public string FileName;
            public string PreviewFileName;
        }
    }

    internal class PublishedFile
    {
        public string Title;
        public string Description;
        public string FileName;
        public byte[] File;
        public ulong PreviewHandle;
        public DateTime TimeCreated;
        public DateTime TimeUpdated;
        public RemoteStoragePublishedFileVisibility Visibility;
        public string[] Tags = new string[0];
        public string ChangeDescription;

        public PublishedFile Copy()
        {
            return (PublishedFile)this.MemberwiseClone();
        }
    }
}
