using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Transfer.Model
{
    /// <summary>
    /// Progress of one queued upload, shared between the transfer queue and the sync actions.
    /// </summary>
    public class UploadStatusModel
    {
        public enum ResultEnum
        {
            Waiting = 0,
            Completed,
            Failed
        }

        public ResultEnum Result { get; set; }

        /// <summary>
        /// The prepared upload to finish; set once the content is stored.
        /// </summary>
        public Guid? UploadId { get; set; }

        public override string ToString() => $"{nameof(Result)}: {Result}, {nameof(UploadId)}: {UploadId}";
    }
}
