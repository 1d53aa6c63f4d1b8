/*
 * Download reply for one file version: storage credentials, bucket, region and object key, plus
 * the file name.
 */
using Newtonsoft.Json;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer.Model
{
    public class FileDownloadResponseModel
    {
        public string AccessKeyId { get; set; }
        public string SecretAccessKey { get; set; }
        public string SessionToken { get; set; }
        public string Bucket { get; set; }
        public string AWSRegion { get; set; }
        public string ObjectKey { get; set; }

        /// <summary>
        /// The name is normalized to the local form when it is read.
        /// </summary>
        [JsonConverter(typeof(PathNormalizationConverter))]
        public string FileName { get; set; }
    }
}
