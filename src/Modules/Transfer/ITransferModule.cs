/*
 * Coordinates downloads and uploads. Items are added one at a time and each returns a status
 * model, while the start methods run asynchronously under a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Transfer
{
    public interface ITransferModule
    {
        Task StartDownloads(CancellationToken cancellationToken);
        Task StartUploads(CancellationToken cancellationToken);

        /// <summary>
        /// A download pairs a remote file with a local file, while an upload needs only the local
        /// file.
        /// </summary>
        DownloadStatusModel AddDownload(IRemoteFileModel remoteFile, ILocalFileModel localFile);
        UploadStatusModel AddUpload(ILocalFileModel file);

        void Clear();
    }
}
