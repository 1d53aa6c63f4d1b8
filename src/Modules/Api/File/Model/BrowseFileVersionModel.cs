/*
 * Carries one stored version of a file as the server describes it: its id, creation time and size.
 */
using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public class BrowseFileVersionModel
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Unix seconds in UTC.
        /// </summary>
        public uint TimeCreated { get; set; }

        public long Size { get; set; }
    }
}
