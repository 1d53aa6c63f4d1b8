/*
 * S3 transfer contract: upload a byte segment, or download to a file path, addressed by bucket and
 * object key. Credentials, including a session token, and the region are passed on each call, and
 * Download reports progress through a callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Aws
{
    public interface IS3Module
    {
        Task Upload(ArraySegment<byte> buffer, string bucketName, string objectKey,
            string accessKeyId, string secretAccessKey, string sessionToken, string regionName,
            CancellationToken cancellationToken);

        Task Download(string filePath, string bucketName, string objectKey,
            string accessKeyId, string secretAccessKey, string sessionToken, string regionName,
            Action<TransferProgressArgs> progressAction, CancellationToken cancellationToken);
    }
}
