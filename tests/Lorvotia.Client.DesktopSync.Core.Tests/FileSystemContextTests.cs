/*
 * Tests how FileSystemContext handles its file watchers, mostly through a Watchers factory that
 * keeps every watcher it creates so a test can inspect them by creation order. Each test gets a
 * fresh temp root holding a.txt. A Watcher built here never yields an event. Its Take signals
 * Taking, blocks until its token is cancelled and EndTake is set, and then throws
 * OperationCanceledException, so a test can hold a caller inside Take and choose when it returns.
 * One test uses the real LocalFileSystemWatcher instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Watcher;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Watcher.Events;
using Xunit;

namespace Lorvotia.Client.DesktopSync.Core.Tests
{
    public class FileSystemContextTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "context-" + Guid.NewGuid().ToString("N"));
        readonly Watchers _watchers = new Watchers();
        readonly FileSystemContext _context;

        public FileSystemContextTests()
        {
            Directory.CreateDirectory(_root);
            File.WriteAllText(Path.Combine(_root, "a.txt"), "a");
            _context = new FileSystemContext(Make.FileSystem(_root), _watchers,
                Options.Create(new SyncOptions { RootFolder = _root, DriveId = Make.DriveId }));
        }

        public void Dispose()
        {
            _context.Dispose();
            // Sets EndTake on every watcher so any Take whose token was cancelled can finish
            // before the folder is deleted.
            _watchers.ForEach(w => w.EndTake.Set());
            Directory.Delete(_root, true);
        }

        [Fact]
        public void TheWatcherStopsWhenItsTokenIsCancelled()
        {
            using (var cancellationTokenSource = new CancellationTokenSource())
            using (var watcher = new LocalFileSystemWatcher())
            {
                // The token is cancelled before b.txt is written, so a watcher that stops on
                // cancellation has no event to hand out; the one-second sleep gives any late event
                // time to arrive.
                watcher.Start(_root, cancellationTokenSource.Token);
                cancellationTokenSource.Cancel();
                File.WriteAllText(Path.Combine(_root, "b.txt"), "b");
                Thread.Sleep(1000);

                Assert.False(watcher.TryTake(out _));
            }
        }

        [Fact]
        public async Task AWalkThatThrewLeavesNoWatcherRunning()
        {
            // A pre-cancelled token makes the first snapshot throw; the next snapshot creates
            // watcher 1, and only watcher 0 is expected to be disposed.
            await Assert.ThrowsAsync<OperationCanceledException>(() => _context.Snapshot(new CancellationToken(true)));
            await _context.Snapshot(CancellationToken.None);

            Assert.True(_watchers[0].Disposed);
            Assert.False(_watchers[1].Disposed);
        }

        [Fact]
        public async Task AfterAWatcherErrorUpdateSkipsAndTheOldLoopKeepsTheRebuiltSnapshot()
        {
            await _context.Snapshot(CancellationToken.None);
            // Waits until something is blocked in watcher 0's Take before raising the error, so
            // the error arrives while that Take is in progress.
            _watchers[0].Taking.Wait();
            _watchers[0].RaiseError();

            await _context.Update(Path.Combine(_root, "a.txt"));
            var snapshot = await _context.Snapshot(CancellationToken.None);
            // Releases the old Take only after the new snapshot exists. The sleep gives the old
            // loop time to end, and the asserts check that it left watcher 1 running and the
            // rebuilt snapshot in place.
            _watchers[0].EndTake.Set();
            Thread.Sleep(500);

            Assert.False(_watchers[1].Disposed);
            Assert.Same(snapshot, await _context.Snapshot(CancellationToken.None));
        }

        /// <summary>Watchers that queue no events; Taking is set once Take waits, and a cancelled Take
        /// ends only once EndTake is set.</summary>
        class Watchers : List<Watcher>, ILocalFileSystemWatcherFactory
        {
            public ILocalFileSystemWatcher Create()
            {
                Add(new Watcher());
                return this[Count - 1];
            }
        }

        class Watcher : ILocalFileSystemWatcher
        {
            public event Action<ErrorEventArgs> OnError;
            public bool Disposed { get; private set; }
            public ManualResetEventSlim Taking { get; } = new ManualResetEventSlim();
            public ManualResetEventSlim EndTake { get; } = new ManualResetEventSlim();

            public void RaiseError() => OnError?.Invoke(new ErrorEventArgs(new InternalBufferOverflowException()));

            public void Start(string directoryPath, CancellationToken cancellationToken) { }

            public IFileSystemEvent Take(CancellationToken cancellationToken)
            {
                Taking.Set();
                cancellationToken.WaitHandle.WaitOne();
                EndTake.Wait();
                throw new OperationCanceledException();
            }

            public bool TryPeek(out IFileSystemEvent fileSystemEvent)
            {
                fileSystemEvent = null;
                return false;
            }

            public bool TryTake(out IFileSystemEvent fileSystemEvent)
            {
                fileSystemEvent = null;
                return false;
            }

            public void Dispose() => Disposed = true;
        }
    }
}
