/*
 * Keeps a dictionary of transfers keyed by what identifies each one, plus a blocking queue per
 * kind. AddDownload and AddUpload fill both under one lock and return the item's shared status
 * object. StartDownloads and StartUploads each run a loop that takes one item at a time and awaits
 * the download or upload module. Downloads and uploads therefore proceed side by side, but items
 * of one kind run in order. Clear cancels every known item and empties both dictionaries and
 * queues.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Transfer
{
    /// <summary>
    /// Queues downloads and uploads and works them off one at a time in the background. A file
    /// asked for again gets the status of its queued item, so a sync action of a later round can
    /// finish what an earlier one started.
    /// </summary>
    public class TransferModule : ITransferModule
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IDownloadModule _downloadModule;
        private readonly IUploadModule _uploadModule;
        private readonly object _lock = new object();
        /// <summary>
        /// Holds every item added since the last Clear, including completed ones, so a repeated
        /// request finds its finished status.
        /// </summary>
        private readonly Dictionary<string, DownloadQueueModel> _downloads = new Dictionary<string, DownloadQueueModel>();
        private readonly Dictionary<string, UploadQueueModel> _uploads = new Dictionary<string, UploadQueueModel>();
        private readonly BlockingCollection<DownloadQueueModel> _downloadQueue = new BlockingCollection<DownloadQueueModel>();
        private readonly BlockingCollection<UploadQueueModel> _uploadQueue = new BlockingCollection<UploadQueueModel>();

        public TransferModule(IDownloadModule downloadModule, IUploadModule uploadModule)
        {
            _downloadModule = downloadModule;
            _uploadModule = uploadModule;
        }

        public Task StartDownloads(CancellationToken cancellationToken)
        {
            return Work(_downloadQueue, download => _downloadModule.Download(download, cancellationToken), cancellationToken);
        }

        public Task StartUploads(CancellationToken cancellationToken)
        {
            return Work(_uploadQueue, upload => _uploadModule.Upload(upload, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// A failed item is queued anew when asked for again.
        /// </summary>
        public DownloadStatusModel AddDownload(IRemoteFileModel remoteFile, ILocalFileModel localFile)
        {
            // Example: active version v2 of a remote file for C:\a.txt gives the key
            // "v2|C:\a.txt". A new active version makes a new key and so a new download.
            var key = $"{remoteFile.ActiveVersionId}|{localFile.FullName}";
            lock (_lock)
            {
                // Waiting and completed items are both returned as they are, so a completed
                // download is not repeated until Clear.
                if (_downloads.TryGetValue(key, out DownloadQueueModel queued) && queued.Status.Result != DownloadStatusModel.ResultEnum.Failed)
                {
                    return queued.Status;
                }
                var download = new DownloadQueueModel { Remote = remoteFile, Local = localFile, CTS = new CancellationTokenSource(), Status = new DownloadStatusModel() };
                _downloads[key] = download;
                // Dictionary and queue are written under the same lock so they stay in step.
                // Adding to the BlockingCollection releases a worker waiting in Take.
                _downloadQueue.Add(download);
                return download.Status;
            }
        }

        public UploadStatusModel AddUpload(ILocalFileModel file)
        {
            // The key includes the id, the last write time and the size, so an edited file queues
            // a fresh upload while the old entry stays.
            var key = $"{file.FullName}|{file.Id}|{file.LastUpdatedUTC}|{file.Size}";
            lock (_lock)
            {
                if (_uploads.TryGetValue(key, out UploadQueueModel queued) && queued.Status.Result != UploadStatusModel.ResultEnum.Failed)
                {
                    return queued.Status;
                }
                var upload = new UploadQueueModel { Local = file, CTS = new CancellationTokenSource(), Status = new UploadStatusModel() };
                _uploads[key] = upload;
                _uploadQueue.Add(upload);
                return upload.Status;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                foreach (var download in _downloads.Values)
                {
                    // Cancelling each item's CTS also reaches an item a worker has already taken,
                    // which the queues no longer hold.
                    download.CTS.Cancel();
                }
                foreach (var upload in _uploads.Values)
                {
                    upload.CTS.Cancel();
                }
                _downloads.Clear();
                _uploads.Clear();
                // TryTake without a timeout returns false at once when the queue is empty, so
                // these loops drain without blocking.
                while (_downloadQueue.TryTake(out _)) { }
                while (_uploadQueue.TryTake(out _)) { }
            }
        }

        /// <summary>
        /// Take blocks while the queue is empty. It throws OperationCanceledException once the
        /// token is cancelled, and the loop then ends quietly.
        /// </summary>
        private async Task Work<T>(BlockingCollection<T> queue, Func<T, Task> transfer, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                T item;
                try
                {
                    item = queue.Take(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // A failed item is logged and the loop moves on, so one bad transfer does not stop
                // the worker. Any status update is left to the transfer call itself.
                try
                {
                    await transfer(item);
                }
                catch (Exception e)
                {
                    _logger.Info($"{typeof(T).Name} failed: {e.Message}");
                    _logger.Trace(e);
                }
            }
        }
    }
}
