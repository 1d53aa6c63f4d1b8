/*
 * Carries a folder as a browse reply lists it; its name is normalized while the JSON is read.
 */
using System;
using Newtonsoft.Json;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public class BrowseFolderModel
    {
        public Guid Id { get; set; }

        [JsonConverter(typeof(PathNormalizationConverter))]
        public string Name { get; set; }

        public DateTime Created { get; set; }
    }
}
