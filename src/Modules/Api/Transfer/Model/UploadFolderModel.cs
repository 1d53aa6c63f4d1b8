/*
 * Folder entry with an ID and a name normalized through the converter.
 */
using Newtonsoft.Json;
using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer.Model
{
    public class UploadFolderModel
    {
        public Guid Id { get; set; }

        [JsonConverter(typeof(PathNormalizationConverter))]
        public string Name { get; set; }
    }
}
