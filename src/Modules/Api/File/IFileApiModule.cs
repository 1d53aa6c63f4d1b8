/*
 * Contract for remote drive file operations scoped by drive ID: browsing folders and files,
 * moving, deleting and creating entries, and opening an event subscription. Entries are addressed
 * by GUIDs or by arrays of path segments. Every call is asynchronous and takes a cancellation
 * token; in Subscribe it has no default value.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File
{
    public interface IFileApiModule
    {
        Task<BrowseFolderResponseModel> BrowseFolder(Guid driveId, Guid folderId,
            CancellationToken cancellationToken = default);

        Task<BrowseFolderResponseModel> BrowseFolder(Guid driveId, Guid folderId, int depth,
            CancellationToken cancellationToken = default);

        Task<BrowseFileResponseModel> BrowseFile(Guid driveId, Guid fileId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Sends the active file version ID the caller expects along with the file ID.
        /// </summary>
        Task DeleteFile(Guid driveId, Guid fileId, Guid expectedActiveFileVersionId,
            CancellationToken cancellationToken = default);

        Task<MoveFileResponseModel> MoveFile(Guid driveId, Guid fileId, string[] path,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the client web socket itself for the named events, so the caller owns the open
        /// connection.
        /// </summary>
        Task<ClientWebSocket> Subscribe(Guid driveId, string[] events,
            CancellationToken cancellationToken);

        Task DeleteFolder(Guid driveId, Guid folderId, string[] path,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The folder is given by path segments only, not by a parent ID.
        /// </summary>
        Task<CreateFolderResponseModel> CreateFolder(Guid driveId, string[] path,
            CancellationToken cancellationToken = default);
    }
}
