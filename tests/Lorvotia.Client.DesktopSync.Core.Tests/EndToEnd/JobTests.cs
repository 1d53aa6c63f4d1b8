/*
 * Each test starts clients of the built program on fresh sync folders and changes files or folders
 * in one of them. It then polls with Client.WaitFor until the effect shows in another client's
 * folder, in a sync-state database or in a log. The service StandIns started hands out 3-second
 * tokens, so idle clients must sign in again. It also pushes change events, so running clients
 * learn of remote changes. Log texts such as "Building new remote drive snapshot", "Begin Upload"
 * and "end with 0" are matched as the client writes them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Lorvotia.Client.DesktopSync.Core.Extensions;
using Xunit;

namespace Lorvotia.Client.DesktopSync.Core.Tests.EndToEnd
{
    /// <summary>
    /// One test a job, each through the built program against the stand-ins. Clients of one test
    /// share the drive with those of the tests before, so each test works in a folder of its own.
    /// </summary>
    [Collection(nameof(StandIns))]
    public class JobTests
    {
        [Fact]
        public void StartsFromConfigAndEndsWithZeroOnClose()
        {
            using (var client = new Client().Start())
            {
                // The appearance of the .{DriveId}_db folder inside the sync folder is taken as
                // the sign that the client has run a sync round.
                Client.WaitFor(() => Directory.Exists(client.PathOf($".{StandIns.DriveId}_db")), "a sync round");
                Assert.Equal(0, client.Close());
                // Besides the exit code, the client must have logged that it ends with 0.
                Assert.Contains("end with 0", client.Log);
            }

            // Input that ends without "close" ends the run as well.
            using (var client = new Client().Start())
            {
                Client.WaitFor(() => Directory.Exists(client.PathOf($".{StandIns.DriveId}_db")), "a sync round");
                Assert.Equal(0, client.EndInput());
            }
        }

        [Fact]
        public void SignsInAgainAfterExpiryAndRefusedTokenEndsTheRun()
        {
            using (var refused = new Client().Start("wrong-refresh-token"))
            {
                // The login refuses a refresh token that does not match, so this client ends by
                // itself with a non-zero code, without being closed.
                Assert.NotEqual(0, refused.WaitForExit());
            }

            using (var a = new Client().Start())
            using (var b = new Client().Start())
            {
                // The stand-in's tokens live 3 seconds, so the next call of an idle client is
                // refused once.
                Client.WaitFor(() => Directory.Exists(a.PathOf($".{StandIns.DriveId}_db")) && a.Idle(), "an idle client");
                // The file is written only after a has been idle longer than the token lifetime,
                // so its upload meets an expired token. The file reaching b shows that the refused
                // call was followed by a new sign-in and a retry.
                Directory.CreateDirectory(a.PathOf("signin"));
                File.WriteAllText(a.PathOf("signin/after-expiry.txt"), "x");
                Client.WaitFor(() => File.Exists(b.PathOf("signin/after-expiry.txt")), "the file on the other client");
                // At least two token fetches appear in a's log: the first sign-in and the one
                // after the refusal.
                Assert.True(Regex.Matches(a.Log, "GetNewRotationToken").Count >= 2);
            }
        }

        [Fact]
        public void RemoteFilesAndFoldersAndEditsAppearLocally()
        {
            using (var a = new Client().Start())
            using (var b = new Client().Start())
            {
                Directory.CreateDirectory(a.PathOf("download/empty"));
                File.WriteAllText(a.PathOf("download/a.txt"), "first");
                Client.WaitFor(() => File.Exists(b.PathOf("download/a.txt")) && File.ReadAllText(b.PathOf("download/a.txt")) == "first", "the download");
                // The empty folder reaches b too, although no file carries it.
                Assert.True(Directory.Exists(b.PathOf("download/empty")));
                // The file's last write time, converted by ToUnixTimestamp, must equal the remote
                // sync time in b's state, so the download sets the drive's time on the file.
                Client.WaitFor(() => b.FileState("download/a.txt")?.Remote_SyncTimeUtc == File.GetLastWriteTimeUtc(b.PathOf("download/a.txt")).ToUnixTimestamp(), "the drive's time on the file");

                File.WriteAllText(a.PathOf("download/a.txt"), "second edit");
                Client.WaitFor(() => File.ReadAllText(b.PathOf("download/a.txt")) == "second edit", "the remote edit");
            }
        }

        [Fact]
        public void LocalFilesAndFoldersAndEditsGoToTheDrive()
        {
            using (var a = new Client().Start())
            {
                Directory.CreateDirectory(a.PathOf("upload"));
                File.WriteAllText(a.PathOf("upload/a.txt"), "first");
                Client.WaitFor(() => a.FileState("upload/a.txt") != null, "the upload");
                // Each finished upload adds a new version on the drive, so the edit below must
                // change the version id held in the state.
                var firstVersion = a.FileState("upload/a.txt").Remote_FileVersionId;

                File.WriteAllText(a.PathOf("upload/a.txt"), "second edit");
                Client.WaitFor(() => a.FileState("upload/a.txt").Remote_FileVersionId != firstVersion, "a new version");
                // a closes before b starts, so b can only get the edit from what the drive kept.
                Assert.Equal(0, a.Close());
            }

            using (var b = new Client().Start())
            {
                Client.WaitFor(() => File.Exists(b.PathOf("upload/a.txt")) && File.ReadAllText(b.PathOf("upload/a.txt")) == "second edit", "the file on the drive");
            }
        }

        [Fact]
        public void RenamesGoBothWays()
        {
            using (var a = new Client().Start())
            using (var b = new Client().Start())
            {
                Directory.CreateDirectory(a.PathOf("rename/sub"));
                File.WriteAllText(a.PathOf("rename/one.txt"), "1");
                File.WriteAllText(a.PathOf("rename/two.txt"), "2");
                Client.WaitFor(() => a.FileState("rename/one.txt") != null && a.FileState("rename/two.txt") != null, "the uploads");
                // Both clients must hold synced copies before the moves, so each move changes a
                // file already known to both.
                Client.WaitFor(() => b.Downloaded("rename/one.txt") && b.Downloaded("rename/two.txt") && Directory.Exists(b.PathOf("rename/sub")), "the downloads");

                // a moves a file into a subfolder while b renames another one in place; each
                // change must reach the other client.
                File.Move(a.PathOf("rename/one.txt"), a.PathOf("rename/sub/one-moved.txt"));
                File.Move(b.PathOf("rename/two.txt"), b.PathOf("rename/two-renamed.txt"));

                Client.WaitFor(() => File.Exists(b.PathOf("rename/sub/one-moved.txt")) && !File.Exists(b.PathOf("rename/one.txt")), "the local move on the drive");
                Client.WaitFor(() => File.Exists(a.PathOf("rename/two-renamed.txt")) && !File.Exists(a.PathOf("rename/two.txt")), "the remote rename locally");
                Assert.Equal("1", File.ReadAllText(b.PathOf("rename/sub/one-moved.txt")));
            }
        }

        [Fact]
        public void DeletesGoBothWays()
        {
            using (var a = new Client().Start())
            using (var b = new Client().Start())
            {
                Directory.CreateDirectory(a.PathOf("delete/byA"));
                Directory.CreateDirectory(a.PathOf("delete/byB"));
                File.WriteAllText(a.PathOf("delete/byA/a.txt"), "a");
                File.WriteAllText(a.PathOf("delete/byB/b.txt"), "b");
                // The tree is written only after b has built a snapshot, so its nested files reach
                // b as later changes.
                Client.WaitFor(() => b.Log.Contains("Building new remote drive snapshot"), "the other client's snapshot");
                Directory.CreateDirectory(a.PathOf("delete/tree/mid/low"));
                var tree = new[] { "delete/tree/t.txt", "delete/tree/mid/m.txt", "delete/tree/mid/low/l.txt" };
                foreach (var file in tree)
                    File.WriteAllText(a.PathOf(file), file);
                Client.WaitFor(() => a.FileState("delete/byA/a.txt") != null && a.FileState("delete/byB/b.txt") != null, "the uploads");
                Client.WaitFor(() => b.Downloaded("delete/byA/a.txt") && b.Downloaded("delete/byB/b.txt") && tree.All(b.Downloaded), "the downloads");

                // a deletes one folder while b deletes another plus the three-level tree, so
                // deletes travel both ways and a nested tree goes in one step.
                Directory.Delete(a.PathOf("delete/byA"), true);
                Directory.Delete(b.PathOf("delete/byB"), true);
                Directory.Delete(b.PathOf("delete/tree"), true);

                Client.WaitFor(() => !Directory.Exists(b.PathOf("delete/byA")), "the local delete on the other client");
                Client.WaitFor(() => !Directory.Exists(a.PathOf("delete/byB")), "the remote delete locally");
                Client.WaitFor(() => !Directory.Exists(a.PathOf("delete/tree")), "the nested folders' remote delete locally");
                // Only the deleted folders go; their parent folder stays on both clients.
                Assert.True(Directory.Exists(a.PathOf("delete")) && Directory.Exists(b.PathOf("delete")));
            }
        }

        [Fact]
        public void RemoteChangesReachTheSnapshotThroughTheSocket()
        {
            using (var a = new Client().Start())
            using (var b = new Client().Start())
            {
                Client.WaitFor(() => a.Log.Contains("Building new remote drive snapshot"), "the first snapshot");
                // The 2-second wait puts b's change after a's first snapshot.
                Thread.Sleep(2000);
                Directory.CreateDirectory(b.PathOf("socket"));
                File.WriteAllText(b.PathOf("socket/event.txt"), "e");

                Client.WaitFor(() => File.Exists(a.PathOf("socket/event.txt")), "the change on the running client");
                // A single snapshot line means a took the change from the pushed events instead of
                // building the snapshot again.
                Assert.Single(Regex.Matches(a.Log, "Building new remote drive snapshot"));
            }
        }

        [Fact]
        public void StatePersistsAcrossRestarts()
        {
            // a is created but not started here, so its folder stays fixed and can be handed to
            // the restarted client.
            var a = new Client();
            using (var b = new Client().Start())
            {
                using (a.Start())
                {
                    Directory.CreateDirectory(a.PathOf("restart"));
                    File.WriteAllText(a.PathOf("restart/kept.txt"), "kept");
                    File.WriteAllText(a.PathOf("restart/gone.txt"), "gone");
                    Client.WaitFor(() => a.FileState("restart/kept.txt") != null && a.FileState("restart/gone.txt") != null, "the uploads");
                    // The a.Idle check makes sure a has finished its own work before it is closed.
                    Client.WaitFor(() => b.Downloaded("restart/kept.txt") && b.Downloaded("restart/gone.txt") && a.Idle(), "the downloads");
                    Assert.Equal(0, a.Close());
                }

                // The delete happens while no client runs on a's folder, so only the restarted
                // client's comparison with its saved state can find it.
                File.Delete(a.PathOf("restart/gone.txt"));
                using (var restarted = new Client(a.Folder).Start())
                {
                    Client.WaitFor(() => !File.Exists(b.PathOf("restart/gone.txt")), "the delete made while stopped on the drive");
                    // The restarted client has a new working directory, so its log holds only this
                    // run. After 3 seconds that log shows no transfer, meaning the unchanged file
                    // was recognized from the stored state.
                    Thread.Sleep(3000);
                    Assert.DoesNotContain("Begin Upload", restarted.Log);
                    Assert.DoesNotContain("Begin Download", restarted.Log);
                    Assert.True(File.Exists(b.PathOf("restart/kept.txt")));
                }
            }
        }
    }
}
