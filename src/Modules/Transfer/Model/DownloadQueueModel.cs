using System.Threading;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Transfer.Model
{
    public class DownloadQueueModel
    {
        public IRemoteFileModel Remote { get; set; }

        /// <summary>
        /// The local file as it was when the download was queued.
        /// </summary>
        public ILocalFileModel Local { get; set; }

        public CancellationTokenSource CTS { get; set; }

        public DownloadStatusModel Status { get; set; }

        public override string ToString() => $"Remote: {{{Remote}}}, Local: {{{Local}}}, Status: {{{Status}}}";
    }
}
