/*
 * Reply that starts an upload: its ID, a ValidUntil value, and storage credentials with bucket,
 * object key and region.
 */
using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer.Model
{
    public class PrepareUploadResponseModel
    {
        public Guid UploadId { get; set; }
        public long ValidUntil { get; set; }
        public string AccessKeyId { get; set; }
        public string SecretAccessKey { get; set; }
        public string SessionToken { get; set; }
        public string Bucket { get; set; }
        public string ObjectKey { get; set; }
        public string AWSRegion { get; set; }
    }
}
