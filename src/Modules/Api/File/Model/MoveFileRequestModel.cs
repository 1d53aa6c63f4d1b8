/*
 * Move request body with source and target team IDs, the source file and target folder, a target
 * path serialized through PathNormalizationConverter, and a Browse flag.
 */
using System;
using Newtonsoft.Json;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public class MoveFileRequestModel
    {
        public Guid SourceTeamId { get; set; }

        public Guid SourceFileId { get; set; }

        public Guid TargetTeamId { get; set; }

        public Guid TargetFolderId { get; set; }

        [JsonConverter(typeof(PathNormalizationConverter))]
        public string[] Path { get; set; }

        public bool Browse { get; set; }
    }
}
