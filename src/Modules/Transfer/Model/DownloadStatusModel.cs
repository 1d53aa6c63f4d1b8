namespace Lorvotia.Client.DesktopSync.Core.Modules.Transfer.Model
{
    /// <summary>
    /// Progress of one queued download, shared between the transfer queue and the sync actions.
    /// </summary>
    public class DownloadStatusModel
    {
        public enum ResultEnum
        {
            Waiting = 0,
            Completed,
            Failed
        }

        public ResultEnum Result { get; set; }

        /// <summary>
        /// The file holding the downloaded content; set once the download completed.
        /// </summary>
        public string TempPath { get; set; }

        public override string ToString() => $"{nameof(Result)}: {Result}, {nameof(TempPath)}: {TempPath}";
    }
}
