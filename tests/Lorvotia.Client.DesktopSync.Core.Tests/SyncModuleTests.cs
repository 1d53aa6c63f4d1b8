/*
 * Runs SyncModule for one round against empty remote and local snapshots and a real sync-state
 * store in a temp root, where each file row maps to one FakeAction. RunOneRound writes the rows
 * and creates a partial file in the .temp folder. It gives every action a shared log and a
 * callback that cancels the round once the last action has run, so Sync is expected to end with
 * cancellation. The tests then check the order the actions ran in, whether the transfer list was
 * cleared and whether the temp file was removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.ActionSource;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer.Model;
using Xunit;
using static Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.SyncActionPriority;

namespace Lorvotia.Client.DesktopSync.Core.Tests
{
    public class SyncModuleTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "sync-" + Guid.NewGuid().ToString("N"));
        readonly List<string> _log = new List<string>();
        readonly Transfers _transfers = new Transfers();

        public void Dispose() => Directory.Delete(_root, true);

        static FakeAction A(string name, SyncActionPriority priority, int depth = 0)
            => new FakeAction { Name = name, Priority = priority, TargetDepth = depth };

        /// <summary>
        /// A file left in the temp folder; the tests expect it kept after a round with transfers
        /// and removed after a round without them.
        /// </summary>
        string TempFile => Path.Combine(_root, ".temp", "partial");

        /// <summary>
        /// Stores one file sync state row per action, lets the source of that
        /// row yield the action, and cancels once every action has run.
        /// </summary>
        async Task RunOneRound(params FakeAction[] actions)
        {
            // The rows are written and saved in their own context, which is disposed before
            // SyncModule opens the store through a new factory.
            using (var state = new SyncStateContextFactory().Create(_root, Make.DriveId))
            {
                // Ids ascend with the given order, so rows are read back in that order.
                for (int i = 0; i < actions.Length; i++)
                    state.Add(new FileSyncStateModel { Id = new Guid(i + 1, 0, 0, new byte[8]), Name = actions[i].Name });
                state.SaveChanges();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(TempFile));
            File.WriteAllText(TempFile, "");

            var cancel = new CancellationTokenSource();
            foreach (var action in actions)
            {
                action.Log = _log;
                // Cancels only once every action has logged its name, so the cancellation that
                // ends Sync cannot cut the round short.
                action.After = () => { if (_log.Count == actions.Length) cancel.Cancel(); };
            }
            // Sources maps each state row back to its action; the file-system module, the
            // sanitizer and the options all use the same temp root and DriveId.
            var module = new SyncModule(null, null, new SyncStateContextFactory(), new Sources(actions),
                Make.FileSystem(_root), Make.Sanitizer(_root), _transfers,
                Options.Create(new SyncOptions { RootFolder = _root, DriveId = Make.DriveId }));

            // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => module.Sync(new RemoteContext(), new LocalContext(), TimeSpan.FromMinutes(5), cancel.Token));
        }

        [Fact]
        public async Task RunsPrioritiesInOrder_AndKeepsTransfersAfterATransferRound()
        {
            await RunOneRound(
                A("transfer", Transfer),
                A("create-deep", CreateFolder, 2),
                A("delete-folder-shallow", DeleteFolder, 1),
                A("move", MoveFile),
                A("create-shallow", CreateFolder, 1),
                A("delete-folder-deep", DeleteFolder, 2),
                A("delete-file", DeleteFile),
                A("maintenance", Maintenance));

            // Expected order is maintenance, file deletes, folder creates shallow before deep,
            // folder deletes deep before shallow, moves, then transfers. The given order mixes
            // these up, so only sorting by priority and depth produces it.
            Assert.Equal(new[] { "maintenance", "delete-file", "create-shallow", "create-deep",
                "delete-folder-deep", "delete-folder-shallow", "move", "transfer" }, _log);
            // A round that ran a transfer leaves the transfer list uncleared and the temp file in
            // place.
            Assert.Equal(0, _transfers.Clears);
            Assert.True(File.Exists(TempFile));
        }

        [Fact]
        public async Task RoundWithoutTransfers_ClearsTransfersAndTempFolder()
        {
            await RunOneRound(A("delete-file", DeleteFile));

            // With no transfer action, Clear runs once and the temp file is gone.
            Assert.Equal(1, _transfers.Clears);
            Assert.False(File.Exists(TempFile));
        }

        class Sources : ISyncActionSourceFactory
        {
            readonly FakeAction[] _actions;
            public Sources(FakeAction[] actions) => _actions = actions;

            /// <summary>
            /// Each stored row yields a source whose only action is the one named like the row; a
            /// row with no matching action, or two actions sharing a name, makes Single throw.
            /// </summary>
            public IFileSyncActionSource CreateFileSyncAction(ILocalFileModel local = null, IRemoteFileModel remote = null, FileSyncStateModel syncState = null)
                => new Source { SyncState = syncState, Action = _actions.Single(a => a.Name == syncState.Name) };

            /// <summary>
            /// RunOneRound stores only file rows, so folder sources are not expected here.
            /// </summary>
            public IFolderSyncActionSource CreateFolderSyncAction(ILocalFolderModel local = null, IRemoteFolderModel remote = null, FolderSyncStateModel syncState = null)
                => throw new NotImplementedException();
        }

        class Source : IFileSyncActionSource
        {
            public ILocalFileModel Local => null;
            public IRemoteFileModel Remote => null;
            public FileSyncStateModel SyncState { get; set; }
            public ISyncAction Action { get; set; }
            public IEnumerable<ISyncAction> GetSyncActions() => new[] { Action };
        }

        class RemoteContext : IRemoteDriveContext
        {
            public Guid DriveId => Make.DriveId;
            /// <summary>
            /// Both snapshots are empty, so no file row has a local or remote side; the members
            /// that change the remote drive throw NotImplementedException.
            /// </summary>
            public Task<RemoteDriveSnapshot> Snapshot(CancellationToken c) => Task.FromResult(RemoteDriveSnapshot.EmptyBuilder().ToImmutable());
            public Task Update(IRemoteFolderModel folder) => throw new NotImplementedException();
            public Task Remove(IRemoteFolderModel folder, DateTime created) => throw new NotImplementedException();
            public Task Update(IRemoteFileModel newItem) => throw new NotImplementedException();
            public Task Remove(IRemoteFileModel item, DateTime created) => throw new NotImplementedException();
            public void Dispose() { }
        }

        class LocalContext : IFileSystemContext
        {
            public Task<FileSystemSnapshot> Snapshot(CancellationToken c) => Task.FromResult(FileSystemSnapshot.EmptyBuilder().ToImmutable());
            public Task Update(string fullName, CancellationToken c = default) => throw new NotImplementedException();
            public void Dispose() { }
        }

        class Transfers : ITransferModule
        {
            public int Clears;
            /// <summary>
            /// Counts calls to Clear; the members that start or add transfers throw
            /// NotImplementedException.
            /// </summary>
            public void Clear() => Clears++;
            public Task StartDownloads(CancellationToken c) => throw new NotImplementedException();
            public Task StartUploads(CancellationToken c) => throw new NotImplementedException();
            public DownloadStatusModel AddDownload(IRemoteFileModel r, ILocalFileModel l) => throw new NotImplementedException();
            public UploadStatusModel AddUpload(ILocalFileModel file) => throw new NotImplementedException();
        }
    }
}
