/*
 * Drives FileSyncActionSource through a table of local, remote and sync-state combinations and
 * checks which actions it yields, in order. Each side is written as a short string that Source
 * turns into a FakeLocalFile, a remote file model or a FileSyncStateModel. NamingSyncActionFactory
 * makes the yielded actions readable by name, and an empty expected string means no action.
 */
using System;
using System.Linq;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.ActionSource;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Xunit;

namespace Lorvotia.Client.DesktopSync.Core.Tests
{
    public class FileSyncActionSourceTests
    {
        const string Root = "/sync";

        /// <summary>
        /// The local FullName is placed under Root, so the sanitizer sees it at the same relative
        /// path as a remote file of the same name; a null side or state stays null.
        /// </summary>
        static FileSyncActionSource Source(string local, string remote, string state)
            => new FileSyncActionSource(new NamingSyncActionFactory(), Make.Sanitizer(Root))
            {
                Local = local == null ? null : new FakeLocalFile { FullName = Root + "/" + Name(local), LastUpdatedUTC = Time(local), SyncValid = Valid(local) },
                Remote = remote == null ? null : Make.RemoteFile(Name(remote), Time(remote), Valid(remote)),
                SyncState = state == null ? null : new FileSyncStateModel { Id = Guid.NewGuid(), Name = state, Local_SyncTimeUtc = 1, Remote_SyncTimeUtc = 1 },
            };

        // A side is "name@time", with a trailing "!" when it is not valid for sync.
        // The state is a name; both of its sync times are 1.
        static string Name(string side) => side.Split('@')[0];
        /// <summary>
        /// The "!" is trimmed before parsing, so "a@2!" gives time 2 while Valid gives false.
        /// </summary>
        static uint Time(string side) => uint.Parse(side.Split('@')[1].TrimEnd('!'));
        static bool Valid(string side) => !side.EndsWith("!");

        /// <summary>
        /// Because both state times are 1, a side at time 1 is unchanged since the last sync, a
        /// side at 2 or 3 has changed, and a name unlike the state's means a rename. For example,
        /// "b@1", "c@2", "a": both sides were renamed and the remote is newer, so the local file is
        /// moved to match.
        /// </summary>
        [Theory]
        // no state
        [InlineData("a@1", null, null, "UpdateRemoteFile(null)")]
        [InlineData(null, "a@1", null, "CreateLocalFile")]
        [InlineData("a@1", "a@2", null, "UpdateLocalFile")]
        [InlineData("a@2", "a@1", null, "UpdateRemoteFile(null)")]
        [InlineData("a@1", "a@1", null, "UpdateSyncStateFile")]
        [InlineData("a@1!", "a@1", null, "")]
        // state only, or both sides invalid
        [InlineData(null, null, "a", "ResetSyncStateFile")]
        [InlineData("a@1!", "a@1!", "a", "ResetSyncStateFile")]
        // local gone
        [InlineData(null, "a@2", "a", "ResetSyncStateFile,CreateLocalFile")]
        [InlineData(null, "a@1", "a", "DeleteRemoteFile")]
        [InlineData(null, "a@2!", "a", "ResetSyncStateFile")]
        // remote gone
        [InlineData("a@2", null, "a", "ResetSyncStateFile,UpdateRemoteFile(null)")]
        [InlineData("a@1", null, "a", "DeleteLocalFile")]
        [InlineData("a@2!", null, "a", "ResetSyncStateFile")]
        // both renamed
        [InlineData("b@1", "c@2", "a", "MoveLocalFile")]
        [InlineData("b@2", "c@1", "a", "MoveRemoteFile")]
        [InlineData("b@1", "c@2!", "a", "MoveRemoteFile")]
        [InlineData("b@2!", "c@1", "a", "MoveLocalFile")]
        // one side renamed
        [InlineData("a@1", "c@1", "a", "MoveLocalFile")]
        [InlineData("a@1", "c@1!", "a", "DeleteLocalFile")]
        [InlineData("b@1", "a@1", "a", "MoveRemoteFile")]
        [InlineData("b@1!", "a@1", "a", "DeleteRemoteFile")]
        // both changed: newer wins, a tie uploads, an invalid side is overwritten
        [InlineData("a@2", "a@3", "a", "UpdateLocalFile")]
        [InlineData("a@2", "a@2", "a", "UpdateRemoteFile")]
        [InlineData("a@3!", "a@2", "a", "UpdateLocalFile")]
        [InlineData("a@2", "a@3!", "a", "UpdateRemoteFile")]
        // one side changed
        [InlineData("a@1", "a@2", "a", "UpdateLocalFile")]
        [InlineData("a@1", "a@2!", "a", "DeleteLocalFile")]
        [InlineData("a@2", "a@1", "a", "UpdateRemoteFile")]
        [InlineData("a@2!", "a@1", "a", "DeleteRemoteFile")]
        // in sync
        [InlineData("a@1", "a@1", "a", "")]
        public void PicksActionsFromLocalRemoteAndState(string local, string remote, string state, string expected)
        {
            // The cast holds because the factory returns only FakeAction; joining no names gives
            // the empty string that the no-action cases expect.
            var actions = Source(local, remote, state).GetSyncActions().Cast<FakeAction>().Select(a => a.Name);

            Assert.Equal(expected, string.Join(",", actions));
        }

        [Fact]
        public void NothingAtAll_Throws()
        {
            // With no local file, remote file or state there is nothing to compare, and the test
            // expects an ArgumentException.
            Assert.Throws<ArgumentException>(() => Source(null, null, null).GetSyncActions());
        }
    }
}
