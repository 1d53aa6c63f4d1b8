/*
 * Request body that starts an upload into a drive, naming the target folder path and the file
 * name.
 */
using Newtonsoft.Json;
using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer.Model
{
    public class PrepareUploadRequestModel
    {
        /// <summary>
        /// Serialized as "teamId", so the drive ID goes to the server under that name.
        /// </summary>
        [JsonProperty("teamId")]
        public Guid DriveId { get; set; }
        [JsonProperty("destinationFolderId")]
        public Guid DestinationFolderId { get; set; }

        [JsonConverter(typeof(PathNormalizationConverter))]
        public string Name { get; set; }

        [JsonConverter(typeof(PathNormalizationConverter))]
        public string[] Path { get; set; }
    }
}
