using System.Threading;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Transfer.Model
{
    public class UploadQueueModel
    {
        /// <summary>
        /// The local file as it was when the upload was queued.
        /// </summary>
        public ILocalFileModel Local { get; set; }

        public CancellationTokenSource CTS { get; set; }

        public UploadStatusModel Status { get; set; }

        public override string ToString() => $"Local: {{{Local}}}, Status: {{{Status}}}";
    }
}
