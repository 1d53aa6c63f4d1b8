/*
 * Checks which ids RemoteDriveSnapshot.GetPathDuplicates reports when files and folders share a
 * path. Each snapshot is built from an empty builder by adding models keyed by id.
 */
using System;
using System.Linq;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer.Model;
using Xunit;

namespace Lorvotia.Client.DesktopSync.Core.Tests
{
    public class RemoteDriveSnapshotTests
    {
        [Fact]
        public void GetPathDuplicates_FlagsOnlyTheSecondOfEqualFilePaths()
        {
            var builder = RemoteDriveSnapshot.EmptyBuilder();
            foreach (var path in new[] { "a/x", "a/x", "a/y" })
            {
                // Each call gives a new id, so the two "a/x" files are separate entries that
                // differ only by id.
                var file = Make.RemoteFile(path);
                builder.FilesById[file.Id] = file;
            }
            var snapshot = builder.ToImmutable();
            var equalPaths = snapshot.Files.Where(f => f.Path.Last() == "x").ToList();

            // Only the second of the two matches, in the snapshot's Files order, is expected; the
            // first is not reported.
            Assert.Equal(new[] { equalPaths[1].Id }, snapshot.GetPathDuplicates());
        }

        [Fact]
        public void GetPathDuplicates_FlagsNoneOfUploadsWithDistinctPaths()
        {
            var builder = RemoteDriveSnapshot.EmptyBuilder();
            foreach (var name in new[] { "x", "y" })
            {
                // An upload result gives its folder chain as a Path list and names the file
                // separately; here the chain holds only the drive's root, with an empty name. Two
                // different file names must not be flagged.
                var file = new ImmutableRemoteFileModel(new FinishUploadResponseModel
                {
                    FileId = Guid.NewGuid(), FileVersionId = Guid.NewGuid(), CreationDate = 1, FileName = name,
                    Path = new[] { new UploadFolderModel { Id = Make.DriveId, Name = "" } }
                }, true);
                builder.FilesById[file.Id] = file;
            }

            Assert.Empty(builder.ToImmutable().GetPathDuplicates());
        }

        [Fact]
        public void GetPathDuplicates_FlagsAFolderWithAFilesPath()
        {
            var builder = RemoteDriveSnapshot.EmptyBuilder();
            var file = Make.RemoteFile("a/x");
            var folder = Make.RemoteFolder("a/x");
            builder.FilesById[file.Id] = file;
            builder.FoldersById[folder.Id] = folder;

            // The folder that shares a file's path is flagged, not the file.
            Assert.Equal(new[] { folder.Id }, builder.ToImmutable().GetPathDuplicates());
        }
    }
}
