/*
 * Uploads a byte range to S3 and downloads an object to a local file. Each call builds its own S3
 * client from the session credentials and region name it is given and disposes the client
 * afterwards. Downloads report progress to a caller's callback while the file is written.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Aws
{
    /// <summary>
    /// Moves file content to and from S3 with the temporary credentials the service hands out for
    /// each transfer. The endpoint is the SDK's own choice, so AWS_ENDPOINT_URL_S3 can point it
    /// elsewhere.
    /// </summary>
    public class S3Module : IS3Module
    {
        public async Task Upload(ArraySegment<byte> buffer, string bucketName, string objectKey,
            string accessKeyId, string secretAccessKey, string sessionToken, string regionName,
            CancellationToken cancellationToken)
        {
            // The memory stream wraps the caller's array at the segment's offset and length
            // without copying it.
            using (var client = CreateClient(accessKeyId, secretAccessKey, sessionToken, regionName))
            using (var stream = new MemoryStream(buffer.Array, buffer.Offset, buffer.Count))
            {
                await client.PutObjectAsync(new PutObjectRequest
                {
                    BucketName = bucketName,
                    Key = objectKey,
                    InputStream = stream,
                    UseChunkEncoding = false
                }, cancellationToken);
            }
        }

        public async Task Download(string filePath, string bucketName, string objectKey,
            string accessKeyId, string secretAccessKey, string sessionToken, string regionName,
            Action<TransferProgressArgs> progressAction, CancellationToken cancellationToken)
        {
            using (var client = CreateClient(accessKeyId, secretAccessKey, sessionToken, regionName))
            using (var response = await client.GetObjectAsync(bucketName, objectKey, cancellationToken))
            {
                // Subscribed before writing starts, so every progress event during the write
                // reaches the callback.
                response.WriteObjectProgressEvent += (sender, e) => progressAction(e);
                // False means an existing file at the path is overwritten rather than appended to.
                await response.WriteResponseStreamToFileAsync(filePath, false, cancellationToken);
            }
        }

        private static AmazonS3Client CreateClient(string accessKeyId, string secretAccessKey, string sessionToken, string regionName)
        {
            return new AmazonS3Client(new SessionAWSCredentials(accessKeyId, secretAccessKey, sessionToken), RegionEndpoint.GetBySystemName(regionName));
        }
    }
}
