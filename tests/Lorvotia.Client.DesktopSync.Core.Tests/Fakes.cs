/*
 * Builds the real file-system and path-sanitizer modules, plus remote file and folder models, all
 * tied to one root folder and the shared DriveId. FakeLocalFile, FakeAction and
 * NamingSyncActionFactory fill the local-file, action and factory interfaces with plain values.
 * Each action from NamingSyncActionFactory is a FakeAction named after the method that made it. A
 * test can therefore cast the chosen actions and join their names into one string to compare. A
 * FakeAction given a Log appends its Name when processed and then runs After, so a test can count
 * runs and react to them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;

namespace Lorvotia.Client.DesktopSync.Core.Tests
{
    /// <summary>Real modules and models, built the way the client builds them.</summary>
    static class Make
    {
        /// <summary>
        /// One drive id used by every options object here, so the modules, the models and any test
        /// that formats folder names from it all refer to the same drive.
        /// </summary>
        public static readonly Guid DriveId = Guid.Parse("11111111-2222-3333-4444-555555555555");

        public static PosixFileSystemModule FileSystem(string root)
            => new PosixFileSystemModule(Options.Create(new SyncOptions { RootFolder = root, DriveId = DriveId }));

        /// <summary>
        /// The sanitizer gets its own file-system module over the same root; a null drive falls
        /// back to default DriveOptions.
        /// </summary>
        public static PathSanitizerModule Sanitizer(string root, DriveOptions drive = null)
            => new PathSanitizerModule(FileSystem(root),
                Options.Create(new SyncOptions { RootFolder = root, DriveId = DriveId }),
                Options.Create(drive ?? new DriveOptions()));

        /// <summary>
        /// The path is split on '/' into segments, so "d/f.txt" becomes ["d", "f.txt"]. File and
        /// version ids are new on every call, so two files with the same path stay distinct
        /// entries. time becomes the active version's TimeCreated.
        /// </summary>
        public static ImmutableRemoteFileModel RemoteFile(string path, uint time = 1, bool valid = true)
            => new ImmutableRemoteFileModel(
                new BrowseFileModel { Id = Guid.NewGuid(), ActiveVersion = new BrowseFileVersionModel { Id = Guid.NewGuid(), TimeCreated = time } },
                path.Split('/').ToImmutableArray(), ImmutableHashSet<Guid>.Empty, Guid.Empty, valid);

        public static IRemoteFolderModel RemoteFolder(string path, bool valid = true, int entityCount = 0)
        {
            // EntityCount is not a constructor argument, so it is set on a builder and the folder
            // is frozen again; the folder tests pass 1 for a folder with entries and 0 for an
            // empty one.
            var builder = new ImmutableRemoteFolderModel(new BrowseFolderModel { Id = Guid.NewGuid() },
                path.Split('/'), new Guid[0], Guid.Empty, valid).ToBuilder();
            builder.EntityCount = entityCount;
            return builder.ToImmutable();
        }
    }

    class FakeLocalFile : ILocalFileModel
    {
        public string FullName { get; set; }
        /// <summary>
        /// Id and SyncValid default to "1" and true, so a test sets only the fields its case
        /// depends on.
        /// </summary>
        public string Id { get; set; } = "1";
        public uint LastUpdatedUTC { get; set; }
        public long Size { get; set; }
        public DateTime Created { get; set; }
        public bool SyncValid { get; set; } = true;
    }

    /// <summary>An action that only writes its name to a log and may run a callback.</summary>
    class FakeAction : ISyncAction
    {
        public string Name { get; set; }
        public SyncActionPriority Priority { get; set; }
        public int TargetDepth { get; set; }
        /// <summary>
        /// Shared list that processed actions append their names to; when it is null, processing
        /// records nothing.
        /// </summary>
        public List<string> Log { get; set; }
        /// <summary>
        /// Runs after the name is logged, so a callback that counts the log already sees this
        /// action.
        /// </summary>
        public Action After { get; set; }

        /// <summary>
        /// Ignores its contexts and token and finishes synchronously.
        /// </summary>
        public Task ProcessAsync(ISyncStateContext s, IRemoteDriveContext r, IFileSystemContext f, CancellationToken c)
        {
            Log?.Add(Name);
            After?.Invoke();
            return Task.CompletedTask;
        }
    }

    /// <summary>Returns actions named after the factory method, so a test reads which one was chosen.
    /// UpdateRemoteFile records "(null)" when it gets no sync state.</summary>
    class NamingSyncActionFactory : ISyncActionFactory
    {
        /// <summary>
        /// Every call makes a new action with no Log, so actions from this factory record nothing
        /// unless a test sets one.
        /// </summary>
        static ISyncAction A(string name) => new FakeAction { Name = name };

        public ISyncAction DeleteLocalFileSyncAction(ILocalFileModel l, FileSyncStateModel s) => A("DeleteLocalFile");
        public ISyncAction DeleteLocalFolderSyncAction(ILocalFolderModel l, FolderSyncStateModel s) => A("DeleteLocalFolder");
        public ISyncAction DeleteRemoteFileSyncAction(IRemoteFileModel r, FileSyncStateModel s) => A("DeleteRemoteFile");
        public ISyncAction DeleteRemoteFolderSyncAction(IRemoteFolderModel r, FolderSyncStateModel s) => A("DeleteRemoteFolder");
        public ISyncAction CreateLocalFileSyncAction(IRemoteFileModel r) => A("CreateLocalFile");
        public ISyncAction CreateLocalFolderSyncAction(IRemoteFolderModel r) => A("CreateLocalFolder");
        public ISyncAction CreateRemoteFolderSyncAction(ILocalFolderModel l) => A("CreateRemoteFolder");
        public ISyncAction MoveLocalFileSyncAction(ILocalFileModel l, IRemoteFileModel r, FileSyncStateModel s) => A("MoveLocalFile");
        public ISyncAction MoveRemoteFileSyncAction(ILocalFileModel l, IRemoteFileModel r, FileSyncStateModel s) => A("MoveRemoteFile");
        public ISyncAction ResetSyncStateFileSyncAction(FileSyncStateModel s) => A("ResetSyncStateFile");
        public ISyncAction ResetSyncStateFolderSyncAction(FolderSyncStateModel s) => A("ResetSyncStateFolder");
        public ISyncAction UpdateLocalFileSyncAction(ILocalFileModel l, IRemoteFileModel r, FileSyncStateModel s) => A("UpdateLocalFile");
        public ISyncAction UpdateRemoteFileSyncAction(ILocalFileModel l, FileSyncStateModel s) => A(s == null ? "UpdateRemoteFile(null)" : "UpdateRemoteFile");
        public ISyncAction UpdateSyncStateFileSyncAction(ILocalFileModel l, IRemoteFileModel r) => A("UpdateSyncStateFile");
        public ISyncAction UpdateSyncStateFolderSyncAction(ILocalFolderModel l, IRemoteFolderModel r) => A("UpdateSyncStateFolder");
    }
}
