using System;
using System.IO;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Xunit;

namespace Lorvotia.Client.DesktopSync.Core.Tests
{
    public class DriveOptionsTests
    {
        // The APFS/HFS branch (local NFD, remote NFC) needs such a drive and is not reached here.
        [Fact]
        public void Update_WithUnsupportedFormat_ThrowsAndLeavesFormsUnset()
        {
            var drive = new DriveInfo("/");
            var format = drive.DriveFormat.ToLowerInvariant();
            Assert.False(format == "ntfs" || format == "apfs" || format.StartsWith("hfs"), "this test needs another format on /");
            var options = new DriveOptions();

            Assert.ThrowsAny<Exception>(() => options.Update(drive));
            Assert.Null(options.LocalPathNormalizationForm);
            Assert.Null(options.RemotePathNormalizationForm);
        }
    }
}
