/*
 * Wraps the file endpoints of the API. Each method logs its arguments at trace level, builds a
 * request model or URL under /file/v1/, and hands it to the shared API module, which supplies
 * authentication and token rotation. The browse calls turn a 404 into null, and other failures
 * propagate as RequestFailedException. Create and move calls locate their target by a path of
 * names and pass the drive ID where a folder ID is expected. Subscribe opens a WebSocket on a wss
 * URL that carries the token in its query.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Exceptions;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File
{
    public class FileApiModule : IFileApiModule
    {
        private readonly IApiModule _apiModule;
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public FileApiModule(IApiModule apiModule)
        {
            _apiModule = apiModule;
        }

        /// <summary>
        /// Overload that browses with depth 0.
        /// </summary>
        public Task<BrowseFolderResponseModel> BrowseFolder(Guid driveId, Guid folderId, CancellationToken cancellationToken = default)
        {
            return BrowseFolder(driveId, folderId, 0, cancellationToken);
        }

        public async Task<BrowseFolderResponseModel> BrowseFolder(Guid driveId, Guid folderId, int depth, CancellationToken cancellationToken = default)
        {
            _logger.Trace($"{nameof(BrowseFolder)}. {nameof(driveId)}:{driveId}, {nameof(folderId)}:{folderId}, {nameof(depth)}:{depth}");
            try
            {
                // DriveId is set from the argument after deserialization and overwrites whatever
                // the body carried.
                var response = await _apiModule.Get<BrowseFolderResponseModel>(GetPath($"folder/{driveId}/{folderId}/{depth}"), cancellationToken);
                response.DriveId = driveId;
                return response;
            }
            catch (RequestFailedException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                // A missing folder is reported as null rather than as an exception, so callers
                // must check for null.
                return null;
            }
        }

        public async Task<BrowseFileResponseModel> BrowseFile(Guid driveId, Guid fileId, CancellationToken cancellationToken = default)
        {
            _logger.Trace($"{nameof(BrowseFile)}. {nameof(driveId)}:{driveId}, {nameof(fileId)}:{fileId}");
            try
            {
                return await _apiModule.Get<BrowseFileResponseModel>(GetPath($"file/{driveId}/{fileId}"), cancellationToken);
            }
            catch (RequestFailedException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                // A missing file is reported as null; any other non-200 status still throws.
                return null;
            }
        }

        public async Task DeleteFile(Guid driveId, Guid fileId, Guid expectedActiveFileVersionId, CancellationToken cancellationToken = default)
        {
            _logger.Trace($"{nameof(DeleteFile)}. {nameof(driveId)}:{driveId}, {nameof(fileId)}:{fileId}, {nameof(expectedActiveFileVersionId)}:{expectedActiveFileVersionId}");
            // The drive ID is sent as TeamId, and the caller's expected active version goes in the
            // Expectation.
            var requestModel = new DeleteFileRequestModel
            {
                FileId = fileId,
                TeamId = driveId,
                Expectation = new DeleteFileExpectationModel
                {
                    ActiveFileVersionId = expectedActiveFileVersionId
                }
            };
            await _apiModule.Post(GetPath("file/delete"), requestModel, cancellationToken);
        }

        public async Task<MoveFileResponseModel> MoveFile(Guid driveId, Guid fileId, string[] path, CancellationToken cancellationToken = default)
        {
            _logger.Trace($"{nameof(MoveFile)}. {nameof(driveId)}:{driveId}, {nameof(fileId)}:{fileId}, {nameof(path)}:{path}");
            // Source and target team are both driveId, so the file stays within one drive.
            // TargetFolderId is also driveId, the destination is given by path, and Browse is sent
            // as true.
            var requestModel = new MoveFileRequestModel
            {
                SourceFileId = fileId,
                SourceTeamId = driveId,
                TargetTeamId = driveId,
                TargetFolderId = driveId,
                Path = path,
                Browse = true
            };
            return await _apiModule.Post<MoveFileResponseModel>(GetPath("file/move"), requestModel, cancellationToken);
        }

        public async Task DeleteFolder(Guid driveId, Guid folderId, string[] path, CancellationToken cancellationToken = default)
        {
            _logger.Trace($"{nameof(DeleteFolder)}. {nameof(driveId)}:{driveId}, {nameof(folderId)}:{folderId}");
            // The expectation carries an empty file list.
            var requestModel = new DeleteFolderRequestModel
            {
                TeamId = driveId,
                FolderId = folderId,
                Expectation = new DeleteFolderExpectationModel
                {
                    Files = new List<DeleteFileExpectationModel>()
                },
            };

            await _apiModule.Post(GetPath("folder/delete"), requestModel, cancellationToken);
        }

        public async Task<ClientWebSocket> Subscribe(Guid driveId, string[] events, CancellationToken cancellationToken = default)
        {
            _logger.Trace($"{nameof(Subscribe)}. {nameof(driveId)}:{driveId}, {nameof(events)}:{events}");
            // This connection bypasses Request, so a rejected token is not retried here and no
            // X-Token is read. The caller owns the returned socket and must dispose it.
            var webSocket = new ClientWebSocket();
            try
            {
                var url = await _apiModule.AppendQueryToken( new Uri(_apiModule.GetUrl(GetPath("subscription"), "wss")), cancellationToken);
                await webSocket.ConnectAsync(url, cancellationToken);
                return webSocket;
            }
            catch
            {
                // A socket that never connected is not handed out, so it is disposed here.
                webSocket.Dispose();
                throw;
            }
        }

        public async Task<CreateFolderResponseModel> CreateFolder(Guid driveId, string[] path, CancellationToken cancellationToken = default)
        {
            _logger.Trace($"{nameof(CreateFolder)}. {nameof(driveId)}:{driveId}, {nameof(path)}:{string.Join('/', path)}");
            // Splits path into parent segments and the new folder name: ["a","b","c"] gives Path
            // ["a","b"] and FolderName "c". path must hold at least one segment, because Last
            // throws on an empty array. StrictNaming is sent as true.
            var requestModel = new CreateFolderRequestModel
            {
                TeamId = driveId,
                ParentFolderId = driveId,
                Path = path.Take(path.Length - 1).ToArray(),
                FolderName = path.Last(),
                Browse = true,
                StrictNaming = true
            };
            return await _apiModule.Post<CreateFolderResponseModel>(GetPath("folder"), requestModel, cancellationToken);
        }

        /// <summary>
        /// Example: "folder/delete" and "/folder/delete" both become "/file/v1/folder/delete".
        /// </summary>
        private string GetPath(string path) => $"/file/v1/{path.TrimStart('/')}";

    }
}
