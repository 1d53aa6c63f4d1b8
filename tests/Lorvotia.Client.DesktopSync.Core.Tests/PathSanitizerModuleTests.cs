/*
 * Checks how PathSanitizerModule maps local full names and remote path segments to the relative
 * path under the /sync root. It also covers Unicode normalization of remote names and how case is
 * compared on each side.
 */
using System.Text;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Xunit;

namespace Lorvotia.Client.DesktopSync.Core.Tests
{
    public class PathSanitizerModuleTests
    {
        const string Root = "/sync";

        [Fact]
        public void GetPath_OfLocalFullName_IsRelativeToRoot()
        {
            var path = Make.Sanitizer(Root).GetPath("/sync/d/f.txt");

            Assert.Equal("d/f.txt", path.RelativePath);
            Assert.Equal(new[] { "d", "f.txt" }, path.PathSegments);
            Assert.Equal("/sync/d/f.txt", path.LocalFullName);
        }

        [Fact]
        public void GetPath_OfRemoteModel_PlacesItUnderRoot()
        {
            var path = Make.Sanitizer(Root).GetPath(Make.RemoteFile("d/f.txt"));

            Assert.Equal("d/f.txt", path.RelativePath);
            Assert.Equal("/sync/d/f.txt", path.LocalFullName);
        }

        [Fact]
        public void GetPath_OfRemoteModel_UsesLocalNormalizationForm()
        {
            var drive = new DriveOptions { LocalPathNormalizationForm = NormalizationForm.FormD };
            var composed = "\u00e9.txt";

            var path = Make.Sanitizer(Root, drive).GetPath(Make.RemoteFile(composed));

            // FormD splits the composed character into a base letter and a combining mark, so the
            // relative path matches only once the remote name is normalized to the local form.
            Assert.Equal(composed.Normalize(NormalizationForm.FormD), path.RelativePath);
        }

        [Fact]
        public void IsEqual_LocalIgnoresCase_RemoteDoesNot()
        {
            var sanitizer = Make.Sanitizer(Root);

            // A local path that differs only in case still matches, while a remote path that
            // differs only in case does not.
            Assert.True(sanitizer.IsEqual(new FakeLocalFile { FullName = "/sync/D/F.txt" }, "d/f.txt"));
            Assert.True(sanitizer.IsEqual(Make.RemoteFile("d/f.txt"), "d/f.txt"));
            Assert.False(sanitizer.IsEqual(Make.RemoteFile("D/F.txt"), "d/f.txt"));
        }
    }
}
