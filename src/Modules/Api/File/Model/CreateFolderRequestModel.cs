/*
 * Request body for creating a folder under a parent in a team's drive. The folder name and every
 * path segment are normalized when the body is serialized. The two flags are sent to the server
 * unchanged.
 */
using System;
using Newtonsoft.Json;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public class CreateFolderRequestModel
    {
        public Guid TeamId { get; set; }

        public Guid ParentFolderId { get; set; }

        /// <summary>
        /// Names of the parent chain below ParentFolderId.
        /// </summary>
        [JsonConverter(typeof(PathNormalizationConverter))]
        public string[] Path { get; set; }

        [JsonConverter(typeof(PathNormalizationConverter))]
        public string FolderName { get; set; }

        public bool Browse { get; set; }

        public bool StrictNaming { get; set; }
    }
}
