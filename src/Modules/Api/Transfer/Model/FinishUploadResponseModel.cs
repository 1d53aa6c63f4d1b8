/*
 * Reply to a completed upload: IDs of the resulting file and version, its size, creator and folder
 * entries. RelativePath and Created are computed locally and left out of JSON.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer.Model
{
    public class FinishUploadResponseModel
    {
        public Guid CreatorId { get; set; }

        public uint? CreationDate { get; set; }

        [JsonConverter(typeof(PathNormalizationConverter))]
        public string FileName { get; set; }

        [JsonIgnore]
        public string RelativePath => GetRelativePath();

        string GetRelativePath()
        {
            // The first Path entry is skipped, and the remaining names are joined with the
            // platform separator. For example, entries [root, "a", "b"] give a/b, and a single
            // entry gives an empty string.
            if (Path.Length <= 1) { return ""; }
            return System.IO.Path.Combine(Path.Skip(1).Select(b => b.Name).ToArray());
        }

        /// <summary>
        /// Set in UTC when the object is constructed; it is not taken from the reply.
        /// </summary>
        [JsonIgnore]
        public DateTime Created { get; } = DateTime.UtcNow;

        public Guid FileId { get; set; }
        public Guid FileVersionId { get; set; }
        public long? Size { get; set; }
        public UploadFolderModel[] Path { get; set; }
    }
}
