/*
 * Move result: file ID, a file name passed through PathNormalizationConverter during JSON
 * handling, and an embedded browse response.
 */
using System;
using Newtonsoft.Json;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public class MoveFileResponseModel
    {
        public Guid FileId { get; set; }

        [JsonConverter(typeof(PathNormalizationConverter))]
        public string FileName { get; set; }

        public BrowseFileResponseModel Browse { get; set; }
    }
}
