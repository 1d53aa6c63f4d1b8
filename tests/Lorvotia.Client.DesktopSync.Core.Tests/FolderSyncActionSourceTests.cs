/*
 * Drives FolderSyncActionSource through combinations of local folder, remote folder and sync state
 * and checks the names of the actions it yields. Each side is null or one of "empty", "full" or
 * "invalid". Both sides use the path d, so they match each other and the state.
 */
using System;
using System.Linq;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.ActionSource;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Xunit;

namespace Lorvotia.Client.DesktopSync.Core.Tests
{
    public class FolderSyncActionSourceTests
    {
        // A side is "empty" (valid, no entries), "full" (valid, one entry) or "invalid".
        static FolderSyncActionSource Source(string local, string remote, bool state)
        {
            ImmutableLocalFolderModel localFolder = null;
            if (local != null)
            {
                var builder = new ImmutableLocalFolderModel("/sync/d", local != "invalid").ToBuilder();
                // EntityCount can only be set on a builder, so the folder is made immutable again
                // afterwards.
                builder.EntityCount = local == "full" ? 1 : 0;
                localFolder = builder.ToImmutable();
            }
            return new FolderSyncActionSource(new NamingSyncActionFactory())
            {
                Local = localFolder,
                Remote = remote == null ? null : Make.RemoteFolder("d", remote != "invalid", remote == "full" ? 1 : 0),
                SyncState = state ? new FolderSyncStateModel { Id = Guid.NewGuid(), Name = "d" } : null,
            };
        }

        /// <summary>
        /// With a state present, a side that has vanished leads to deleting the other side only
        /// when that side is empty; a folder holding one entry gets no action.
        /// </summary>
        [Theory]
        [InlineData("empty", "empty", false, "UpdateSyncStateFolder")]
        [InlineData(null, "empty", false, "CreateLocalFolder")]
        [InlineData("empty", null, false, "CreateRemoteFolder")]
        [InlineData("invalid", "empty", false, "")]
        [InlineData("invalid", "invalid", true, "ResetSyncStateFolder")]
        [InlineData(null, null, true, "ResetSyncStateFolder")]
        [InlineData("empty", null, true, "DeleteLocalFolder")]
        [InlineData("full", null, true, "")]
        [InlineData(null, "empty", true, "DeleteRemoteFolder")]
        [InlineData(null, "full", true, "")]
        [InlineData("empty", "empty", true, "")]
        public void PicksActionsFromLocalRemoteAndState(string local, string remote, bool state, string expected)
        {
            var actions = Source(local, remote, state).GetSyncActions().Cast<FakeAction>().Select(a => a.Name);

            Assert.Equal(expected, string.Join(",", actions));
        }

        [Fact]
        public void NothingAtAll_Throws()
        {
            // No side and no state is expected to throw ArgumentException.
            Assert.Throws<ArgumentException>(() => Source(null, null, false).GetSyncActions());
        }
    }
}
