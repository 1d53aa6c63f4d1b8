using System;
using Newtonsoft.Json;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public class BrowseFileModel
    {
        public Guid Id { get; set; }

        [JsonConverter(typeof(PathNormalizationConverter))]
        public string Name { get; set; }

        public DateTime Created { get; set; }

        /// <summary>
        /// Null when the file has no active version.
        /// </summary>
        public BrowseFileVersionModel ActiveVersion { get; set; }
    }
}
