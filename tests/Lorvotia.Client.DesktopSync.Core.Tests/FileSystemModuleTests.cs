/*
 * Tests BaseFileSystemModule's name and path rules against a temp root whose own name starts with
 * a dot. The tests cover which names are valid, which paths under the root are ignored, and which
 * files count as hidden or temporary. They also check that setting a write time on a missing file
 * fails quickly instead of waiting.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Xunit;

namespace Lorvotia.Client.DesktopSync.Core.Tests
{
    public class FileSystemModuleTests : IDisposable
    {
        // The root's own name starts with a dot, so it is hidden itself.
        readonly string _root = Path.Combine(Path.GetTempPath(), ".root-" + Guid.NewGuid().ToString("N"));
        readonly BaseFileSystemModule _module;

        public FileSystemModuleTests()
        {
            Directory.CreateDirectory(_root);
            _module = Make.FileSystem(_root);
        }

        public void Dispose() => Directory.Delete(_root, true);

        [Theory]
        [InlineData("a.txt", true)]
        [InlineData(".a", false)]
        [InlineData("a.", false)]
        [InlineData("a%b", false)]
        [InlineData("~a", false)]
        [InlineData("a\0b", false)]
        [InlineData("", false)]
        public void IsValidFileSystemName(string name, bool expected)
        {
            Assert.Equal(expected, _module.IsValidFileSystemName(name));
        }

        [Theory]
        [InlineData(".{0}_db/syncstate.db", true)]
        [InlineData(".temp/x", true)]
        [InlineData(".{0}_db", false)]
        [InlineData(".{0}_dbx/f", false)]
        public void IsIgnoredFile_OnlyChildrenOfDbAndTempFolders(string relative, bool expected)
        {
            // {0} becomes the DriveId, so only files inside the drive's _db folder or inside .temp
            // are ignored, not that folder itself or a folder whose name merely starts the same
            // way.
            var fullName = Path.Combine(_root, string.Format(relative, Make.DriveId));

            Assert.Equal(expected, _module.IsIgnoredFile(fullName));
        }

        [Theory]
        [InlineData(".f", true)]
        [InlineData(".h/f", true)]
        [InlineData("d/f", false)]
        public void IsHiddenOrTemporary_ChecksNameAndAncestorsBelowRoot(string relative, bool expected)
        {
            var fullName = Path.Combine(_root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(fullName));
            File.WriteAllText(fullName, "");

            // The root is hidden by its name, yet "d/f" is expected to be visible, so only the
            // file's name and the folders below the root are checked.
            Assert.Equal(expected, _module.IsHiddenOrTemporary(_module.GetFileInfo(fullName)));
        }

        [Fact]
        public async Task AFileGoneMeanwhile_EndsTheWaitForItsLock()
        {
            var gone = Path.Combine(_root, "gone.txt");

            // WaitAsync caps the wait at ten seconds, so a wait that never ends fails with a
            // timeout rather than hanging the run.
            await Assert.ThrowsAsync<FileNotFoundException>(() => _module.SetLastWriteTimeUtc(gone, DateTime.UtcNow).WaitAsync(TimeSpan.FromSeconds(10)));
        }
    }
}
